// Stand-in for the Windows command interpreter (cmd.exe) as the remote execution scripts call it:
// cmd /C "<script.bat>" <arguments>. It runs the batch file line by line: "@echo off", "rem" and
// "::" lines and labels are skipped, "echo <text>" prints the text, "exit /b <n>" (or "exit <n>")
// ends with n, every other line runs through /bin/sh; %0-%9 and %* are replaced by the script
// name and its arguments, and %ERRORLEVEL% by the exit code of the last line. Each call is
// appended to the file named by CMD_STANDIN_LOG when it is set.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace CmdStandIn
{
    public static class Cmd
    {
        public static int Main(string[] args)
        {
            string log = Environment.GetEnvironmentVariable("CMD_STANDIN_LOG");
            if (!string.IsNullOrEmpty(log))
            {
                File.AppendAllText(log, string.Format("{0:s}\tcmd {1}{2}", DateTime.Now, string.Join(" ", args), Environment.NewLine));
            }
            if (args.Length < 2 || !args[0].Equals("/C", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("Only cmd /C <batch file> [arguments] is supported.");
                return 1;
            }
            string script = args[1].Replace('\\', '/');
            if (!File.Exists(script))
            {
                Console.Error.WriteLine("The system cannot find the path specified: " + args[1]);
                return 1;
            }

            string[] parameters = new string[10];
            parameters[0] = args[1];
            for (int i = 1; i < 10; i++)
            {
                parameters[i] = i + 1 < args.Length ? args[i + 1] : string.Empty;
            }
            string all = string.Join(" ", args, 2, args.Length - 2);

            int errorLevel = 0;
            foreach (string rawLine in File.ReadAllLines(script))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("@"))
                {
                    line = line.Substring(1);
                }
                string lower = line.ToLowerInvariant();
                if (line.Length == 0 || lower == "echo off" || lower.StartsWith("rem ") || lower == "rem" || line.StartsWith("::") || line.StartsWith(":"))
                {
                    continue;
                }
                int level = errorLevel;
                line = Regex.Replace(line, "%ERRORLEVEL%", m => level.ToString(), RegexOptions.IgnoreCase);
                line = line.Replace("%*", all);
                line = Regex.Replace(line, "%([0-9])", m => parameters[m.Groups[1].Value[0] - '0']);
                lower = line.ToLowerInvariant();

                Match exit = Regex.Match(lower, @"^exit(\s+/b)?(\s+(-?[0-9]+))?\s*$");
                if (exit.Success)
                {
                    return exit.Groups[3].Success ? int.Parse(exit.Groups[3].Value) : errorLevel;
                }
                if (lower == "echo.")
                {
                    Console.WriteLine();
                    errorLevel = 0;
                }
                else if (lower.StartsWith("echo "))
                {
                    Console.WriteLine(line.Substring(5));
                    errorLevel = 0;
                }
                else
                {
                    errorLevel = Shell(line);
                }
            }
            return errorLevel;
        }

        private static int Shell(string command)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("/bin/sh", "-c \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
            startInfo.UseShellExecute = false;
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
