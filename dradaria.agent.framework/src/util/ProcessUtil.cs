/*
 * Runs external programs and reports how they ended. The first ExecuteProcess starts a hidden
 * process with its output and error streams redirected, reads both streams on background tasks,
 * waits up to a timeout and kills the process if it is still running. It returns the exit code,
 * both texts and a timing flag in a ProcessReturnInfo. The byte-array overloads first write the
 * executable to disk and then call that method with the file's path. The other helpers kill
 * processes by name or by executable path while ignoring failures, or launch a program with
 * optional quoting and an optional wait.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.IO;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Execution of external processes
    /// </summary>
    public class ProcessUtil
    {
        /// <summary>
        /// Starts the process and sets a timeout. If the process does not exit
        /// within the given timeout it is killed.
        /// </summary>
        public static ProcessReturnInfo ExecuteProcess(string fileName, string arguments, int timeoutMilliseconds)
        {
            // A null or empty file name is rejected before any process is created, but the
            // arguments may be empty.
            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("Cannot be null or empty", "fileName");
            }

            Process process = new Process();
            ProcessStartInfo psi;

            if (String.IsNullOrEmpty(arguments))
            {
                psi = new ProcessStartInfo(fileName);
            }
            else
            {
                psi = new ProcessStartInfo(fileName, arguments);
            }
            // Redirecting the streams requires UseShellExecute to be false.
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;            
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            process.StartInfo = psi;
            process.Start();

            // Read both streams while waiting so a full pipe buffer cannot block the process
            Task<string> outputReader = Task.Factory.StartNew(() => process.StandardOutput.ReadToEnd());
            Task<string> errorReader = Task.Factory.StartNew(() => process.StandardError.ReadToEnd());

            // WaitForExit returns false when the process has not exited within the given number of
            // milliseconds.
            bool hasFinishedOnTime = process.WaitForExit(timeoutMilliseconds);
            bool completedInTime = true;
            // A killed process keeps the value -1, so callers should check CompletedInTime instead
            // of relying on the exit code.
            int exitCode = -1;

            if(hasFinishedOnTime)
            {
                exitCode = process.ExitCode;
            }
            else
            {
                try
                {
                    // Kill can throw if the process exits between the wait and this call.
                    // Swallowing that exception lets the collected output still be returned.
                    process.Kill();
                }
                catch(Exception )
                {
                    // Don't want to stop the rest from happening
                }
                completedInTime = false;
            }            

            // Result blocks until each reader task reaches the end of its stream, which happens
            // once the process's pipes close.
            return new ProcessReturnInfo(exitCode, outputReader.Result,
                errorReader.Result) { CompletedInTime = completedInTime};
        }

        /// <summary>
        /// Writes the executable bytes to the given path, then runs that file through the
        /// path-based overload. The file is not deleted afterwards.
        /// </summary>
        public static ProcessReturnInfo ExecuteProcess(byte[] executable, string fullPathToExecutable, string arguments, int timeoutMilliseconds)
        {
            // Create truncates an existing file, so writing a shorter executable over a longer
            // existing file leaves none of the old bytes after the new content.
            using (var fs = new FileStream(fullPathToExecutable, FileMode.Create))
            {
                using (var bin = new BinaryWriter(fs))
                {
                    // Write(byte[]) writes the raw bytes with no length prefix.
                    bin.Write(executable);
                    bin.Flush();
                }
            }

            return ExecuteProcess(fullPathToExecutable, arguments, timeoutMilliseconds);
        }

        public static ProcessReturnInfo ExecuteProcess(byte[] executable, string arguments, int timeoutMilliseconds)
        {
            // GetTempFileName creates an empty file with a unique name and returns its full path.
            // FileMode.Create later overwrites that file.
            var uniqueFileName = System.IO.Path.GetTempFileName();
            var fullPathToSave = System.IO.Path.Combine(Utility.GetTempFolder(), uniqueFileName);

            return ExecuteProcess(executable, fullPathToSave, arguments, timeoutMilliseconds);
        }


        /// <summary>
        /// Each kill failure, such as access denied, is ignored so that the remaining processes are
        /// still attempted.
        /// </summary>
        public static void KillProcessesByName(string processName)
        {
            Process[] theProc = Process.GetProcessesByName(processName);
            foreach (Process p in theProc)
            {
                try
                {
                    p.Kill();
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// For example, "C:\tools\app.exe" gives the process name "app". Only processes whose main
        /// module path matches fullPath, ignoring case, are killed.
        /// </summary>
        public static void KillProcessesByPathToExecutable(string fullPath)
        {
            try
            {
                var info = new FileInfo(fullPath);
                var exeName = info.Name;
                var procName = exeName.Replace(info.Extension, string.Empty);

                var theProc = Process.GetProcessesByName(procName);
                foreach (var p in theProc)
                {
                    // An exception from reading MainModule reaches the outer handler, which ends
                    // the whole scan.
                    if (p.MainModule.FileName.Equals(fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            p.Kill();
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true once the process has started. If an exception occurs, it returns false and
        /// places the exception message in ErrorMessage.
        /// </summary>
        public static bool ProcessLaunchHelper( string ProcessToExecute, string CommandLine, string Options,
            bool DoubleQuote, bool ProcWaitForExit, int ProcessLaunchMaxWaittime, out string ErrorMessage )
        {
            bool ReturnValue = false;
            ErrorMessage = null;

            try
            {
                ProcessStartInfo ProcessStartInfoLocal = new ProcessStartInfo( ProcessToExecute );

                // When DoubleQuote is false, Options is ignored. For example, with DoubleQuote
                // true, Options "/s" and CommandLine "C:\a b.txt", the arguments become /s "C:\a
                // b.txt".
                if( !DoubleQuote )
                {
                    ProcessStartInfoLocal.Arguments = CommandLine;
                }
                else if( Options != null )
                {
                    ProcessStartInfoLocal.Arguments = Options + " \"" + CommandLine + "\"";
                }
                else
                {
                    ProcessStartInfoLocal.Arguments = "\"" + CommandLine + "\"";
                }

                ProcessStartInfoLocal.UseShellExecute = false;

                // The error stream is redirected only when the code will also read it.
                if( ProcWaitForExit )
                {
                    ProcessStartInfoLocal.RedirectStandardError = true;
                }

                Process ProcessLocal = Process.Start( ProcessStartInfoLocal );

                if( ProcWaitForExit )
                {
                    // ReadToEnd blocks until the process closes its error stream, so the wait
                    // limit applies only after that point.
                    ErrorMessage = ProcessLocal.StandardError.ReadToEnd();
                    ProcessLocal.WaitForExit( ProcessLaunchMaxWaittime );
                }

                // This is set whether or not the timed wait finished before the process exited.
                ReturnValue = true;
            }
            catch( Exception Ex )
            {
                ErrorMessage = Ex.Message;
            }

            return ReturnValue;
        }

        public static bool ProcessLaunchNoWait( string ProcessToExecute, string CommandLine, string Options,
            bool DoubleQuote, out string ErrorMessage )
        {
            // Passing false and 0 means there is no wait and no redirection. On success,
            // ErrorMessage stays null.
            return ProcessLaunchHelper( ProcessToExecute, CommandLine, Options, DoubleQuote, false, 0, out ErrorMessage );
        }

        /// <summary>
        /// A console entry point that kills processes under three names, then waits for Enter.
        /// </summary>
        class TestKillProcess
        {
            static void Main(string[] args)
            {
                Process[] pname = Process.GetProcesses();

                ProcessUtil.KillProcessesByName("vncsetup");
                ProcessUtil.KillProcessesByName("vncsetup.tmp");
                ProcessUtil.KillProcessesByName("winvnc");

                Console.WriteLine("Done");
                Console.ReadLine();
            }
         
        }
    }
   

    /// <summary>
    /// Holds the result of a process run. Only CompletedInTime can change after construction.
    /// </summary>
    public class ProcessReturnInfo
    {
        /// <summary>
        /// Defaults to false. ExecuteProcess sets it through an object initializer.
        /// </summary>
        private bool completedInTime = false;
        private int exitCode;
        private string standardOutput;
        private string errorOutput;

        public bool CompletedInTime
        {
            get { return completedInTime; }
            set { completedInTime = value; }
        }

        public int ExitCode
        {
            get { return exitCode; }
        }

        public string StandartOutput
        {
            get { return standardOutput; }
        }

        public string ErrorOutput
        {
            get { return errorOutput; }
        }

        public ProcessReturnInfo(int exitCode, string standardOutput, string errorOutput)
        {
            this.exitCode = exitCode;
            this.standardOutput = standardOutput;
            this.errorOutput = errorOutput;
        }
    }
}
