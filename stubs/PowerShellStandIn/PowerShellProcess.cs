// Stand-in for Windows PowerShell's in-process engine: the pwsh process behind one Runspace. It runs
// RunspaceHost.ps1, which keeps a real runspace open in pwsh, and hands it requests and replies as
// CliXml files. pwsh is the one named by the PWSH_PATH variable (the file, or the folder holding it),
// else the one in a Tools folder beside the program or above it, else the first on PATH.
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace System.Management.Automation
{
    internal sealed class PowerShellProcess : IDisposable
    {
        private const string ExecutableVariable = "PWSH_PATH";
        private static readonly string[] ExecutableNames = { "pwsh", "pwsh.exe" };

        private readonly object sync = new object();
        private readonly StringBuilder standardError = new StringBuilder();
        private readonly string workDirectory;
        private readonly Process process;
        private int requestNumber;

        public PowerShellProcess()
        {
            string executable = FindExecutable();
            workDirectory = Path.Combine(Path.GetTempPath(), "pwsh-runspace-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workDirectory);
            string hostScript = Path.Combine(workDirectory, "RunspaceHost.ps1");
            using (Stream resource = typeof(PowerShellProcess).Assembly.GetManifestResourceStream("RunspaceHost.ps1"))
            using (FileStream file = File.Create(hostScript))
            {
                resource.CopyTo(file);
            }

            ProcessStartInfo start = new ProcessStartInfo(executable, "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + hostScript + "\"");
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.StandardOutputEncoding = Encoding.UTF8;
            start.EnvironmentVariables["POWERSHELL_TELEMETRY_OPTOUT"] = "1";
            start.EnvironmentVariables["POWERSHELL_UPDATECHECK"] = "Off";
            process = Process.Start(start);
            process.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    lock (standardError)
                    {
                        standardError.AppendLine(e.Data);
                    }
                }
            };
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// The pwsh executable, or FileNotFoundException naming the places looked at.
        /// </summary>
        public static string FindExecutable()
        {
            string configured = Environment.GetEnvironmentVariable(ExecutableVariable);
            if (!string.IsNullOrEmpty(configured))
            {
                if (File.Exists(configured))
                {
                    return configured;
                }
                string inFolder = FindIn(configured);
                if (inFolder != null)
                {
                    return inFolder;
                }
                throw new FileNotFoundException(ExecutableVariable + " is set to '" + configured + "', which is no pwsh executable or folder holding one.");
            }

            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string found = FindIn(Path.Combine(baseDirectory, "Tools")) ?? FindIn(Path.Combine(Path.Combine(baseDirectory, ".."), "Tools"));
            if (found != null)
            {
                return found;
            }
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
            {
                found = folder.Length > 0 ? FindIn(folder) : null;
                if (found != null)
                {
                    return found;
                }
            }
            throw new FileNotFoundException("PowerShell (pwsh) was not found: set " + ExecutableVariable + ", put it in a Tools folder beside the program, or on PATH.");
        }

        private static string FindIn(string folder)
        {
            foreach (string name in ExecutableNames)
            {
                string candidate = Path.Combine(folder, name);
                if (File.Exists(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }
            return null;
        }

        /// <summary>
        /// Sends one request (a hashtable with Op and its values) and waits for the reply. A pwsh
        /// process that has ended throws RuntimeException with what it wrote to standard error.
        /// </summary>
        public Hashtable Request(Hashtable request)
        {
            lock (sync)
            {
                string path = Path.Combine(workDirectory, "request-" + (++requestNumber) + ".xml");
                string replyPath = path + ".out";
                File.WriteAllText(path, CliXml.Serialize(request), new UTF8Encoding(false));
                string line;
                try
                {
                    process.StandardInput.WriteLine(path);
                    process.StandardInput.Flush();
                    do
                    {
                        line = process.StandardOutput.ReadLine();
                    }
                    while (line != null && line != "done " + path);
                }
                catch (IOException exception)
                {
                    throw new RuntimeException("The pwsh process cannot be reached: " + StandardErrorText(), exception);
                }
                if (line == null)
                {
                    throw new RuntimeException("The pwsh process has ended: " + StandardErrorText());
                }
                Hashtable reply = (Hashtable)CliXml.Deserialize(File.ReadAllText(replyPath, Encoding.UTF8));
                File.Delete(path);
                File.Delete(replyPath);
                return reply;
            }
        }

        /// <summary>
        /// Closing standard input ends the host script; a process still running after ten seconds is
        /// killed. The request folder is removed.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (!process.HasExited)
                {
                    process.StandardInput.Close();
                    if (!process.WaitForExit(10000))
                    {
                        process.Kill();
                    }
                }
                process.Dispose();
                Directory.Delete(workDirectory, true);
            }
        }

        private string StandardErrorText()
        {
            lock (standardError)
            {
                return standardError.ToString().Trim();
            }
        }
    }
}
