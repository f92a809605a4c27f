/*
 * Runs this activity's bundled PowerShell script from a temporary .ps1 file under the shared
 * documents Agent folder and reports the outcome through Result and ResultString. When
 * ApplicationLoader.IsRunningAsSystem is true, the script is launched in a logged-on user's
 * session, and its output is recovered from a log file whose path is injected into the script.
 * Otherwise powershell.exe runs as a child process and its standard output is captured. When
 * Result ends at 0 the temporary files are deleted, and the filled-in list then goes to
 * ExecuteAppLoader.
 */
using System;
using System.Activities;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Collections.Generic;

namespace PolicyExecutor
{
    /// <summary>
    /// This policy activity will lock a single computer.
    /// </summary>
    public sealed class LockWorkstation : ScriptActivity
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public LockWorkstation()
            : base()
        {
            this.DisplayName = "Lock Workstation";
        }

        /// <summary>
        /// Carries a status message, the log file's text, the captured standard output or an
        /// exception's text, depending on which path runs.
        /// </summary>
        public OutArgument<string> ResultString { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        /// <summary>
        /// Update the host environment with this information so the script can be properly run.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> listArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            listArgs.Add(new ScriptArgument("ResultString", typeof(string), context, ResultString, false));
            listArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            // Create a unique folder in the Public Documents/Agent folder for the temp script file and log file.
            String sDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDocuments), "Agent");
            if (!Directory.Exists(sDir))
            {
                Directory.CreateDirectory(sDir);
            }
            // A fresh GUID names each run's script, and the log path differs only by extension,
            // giving <guid>.ps1 and <guid>.log in the same folder.
            String sScript = Path.Combine(sDir, Guid.NewGuid().ToString() + ".ps1");
            String sLog = sScript.Replace(".ps1", ".log");

            // We'll copy the script here so we can safely modify it to add a log file and run in the background.
            string sCopiedScript = ScriptReader.getScript(TypeName);
            // The log-file token in the script text is replaced with the quoted log path, which is
            // the same file polled and read further down.
            sCopiedScript = sCopiedScript.Replace("$%id%LogFile%id%", String.Format("\"{0}\"", sLog));
            sCopiedScript = sCopiedScript.Replace("\n", "\r\n");     // Convert line endings to Windows format.
            System.IO.File.WriteAllText(sScript, sCopiedScript);

            // These are the same objects held in listArgs, so values set through them reach
            // ExecuteAppLoader. Each one is checked for null before every SetResult.
            ScriptArgument saResult = listArgs.Find(a => a.Name.Equals("Result"));
            ScriptArgument saResultString = listArgs.Find(a => a.Name.Equals("ResultString"));

            try
            {
                string ps = "powershell.exe";
                // Bypasses the execution policy, skips the profile and hides the window, and
                // NonInteractive keeps the script from prompting.
                string arguments = String.Format("-executionPolicy ByPass -NoLogo -NonInteractive -NoProfile -WindowStyle Hidden -File \"{0}\"", sScript);
                string folder = null;
                if (ApplicationLoader.IsRunningAsSystem())
                {
                    // Early exit if there are no users logged in:
                    if (ApplicationLoader.NumberOfLoggedInUsers() == 0)
                    {
                        // This return skips the cleanup at the end, so the script file written
                        // above stays on disk.
                        if (saResult != null) saResult.SetResult(1);
                        if (saResultString != null) saResultString.SetResult("LockWorkstation could not be launched. There are no users logged in.");
                        ExecuteAppLoader(listArgs);
                        return;
                    }
                    else
                    {
                        var info = new ApplicationLoader.PROCESS_INFORMATION();
                        // Result 0 and Success are set first and may be overwritten below by the
                        // log text or by a failure code.
                        if (ApplicationLoader.StartProcessAsLoggedOnUser_FromRunProgram(ps, arguments, folder, out info))
                        {
                            if (saResult != null) saResult.SetResult(0);
                            if (saResultString != null) saResultString.SetResult("Success");

                            // Wait up to 2 minutes for the log file to be created
                            DateTime dtLogWaitStart = DateTime.UtcNow;
                            // Polls once a second for up to two minutes and leaves as soon as the
                            // log file exists.
                            while (DateTime.UtcNow - dtLogWaitStart < TimeSpan.FromMinutes(2))
                            {
                                Thread.Sleep(TimeSpan.FromSeconds(1));
                                if (File.Exists(sLog))
                                {
                                    break;
                                }
                            }

                            if (File.Exists(sLog))
                            {
                                // The log text replaces the provisional Success message.
                                String sResults = File.ReadAllText(sLog);
                                if (saResultString != null) saResultString.SetResult(sResults);
                            }
                            else
                            {
                                // Result becomes 1 while ResultString keeps Success. Because
                                // cleanup needs 0, the script stays on disk.
                                if (saResult != null) saResult.SetResult(1d);
                            }
                        }
                        else
                        {
                            if (saResult != null) saResult.SetResult(1);
                            if (saResultString != null) saResultString.SetResult("LockWorkstation could not be launched in the logged-on user's session.");
                        }
                    }
                }
                else
                {
                    // Changed this to run as a Process instead of in powershell because the powershell engine somehow does not 
                    // allow it typically
                    try
                    {
                        // Launched under the current account, with standard output redirected so
                        // the script's output can be read back line by line.
                        Process p = new Process()
                        {
                            StartInfo = new ProcessStartInfo()
                            {
                                FileName = ps,
                                Arguments = arguments,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                CreateNoWindow = true
                            }
                        };
                        string sOut = string.Empty;
                        p.Start();
                        while (!p.StandardOutput.EndOfStream)
                        {
                            // Lines are rejoined with CRLF. The stream is read to its end before
                            // ExitCode is read and stored as Result.
                            sOut = sOut + p.StandardOutput.ReadLine() + "\r\n";
                        }
                        if (saResultString != null) saResultString.SetResult(sOut);
                        if (saResult != null) saResult.SetResult(p.ExitCode);
                    }
                    catch (Exception)
                    {
                        // ResultString is left unset on this path.
                        if (saResult != null) saResult.SetResult(1d);
                    }
                }

            }
            catch (System.Exception e)
            {
                // Catches failures from both branches, putting the exception text in ResultString
                // and 1 in Result.
                if (saResultString != null) saResultString.SetResult(e.ToString());
                if (saResult != null) saResult.SetResult((int)1);
            }
            // If remedy ran OK, then remove script and log
            try
            {
                // Temporary files are removed only when Result is 0. Any failure here, including
                // reading Result, is swallowed so ExecuteAppLoader still runs.
                if (saResult.GetValue<int>() == 0)
                {
                    if (!String.IsNullOrEmpty(sScript) && File.Exists(sScript))
                        File.Delete(sScript);
                    if (!String.IsNullOrEmpty(sLog) && File.Exists(sLog))
                        File.Delete(sLog);
                }
            }
            catch (Exception) { }

            // ExecuteAppLoader receives the list whose Result and ResultString were filled in
            // above.
            ExecuteAppLoader(listArgs);
        }
    }
}
