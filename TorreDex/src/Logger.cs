using System;
using System.IO;

namespace TorreDex
{
    /// <summary>
    /// Log of the automation engine: timestamped lines, tagged with level and module, appended to
    /// AutomationManager.log in the directory given to Init.
    /// </summary>
    public static class Logger
    {
        private const string LOGFILENAME = "AutomationManager.log";
        private static readonly object logLock = new object();
        private static string s_strLogFile;

        /// <summary>
        /// Creates the directory when missing; lines logged before Init go to the trace listeners.
        /// </summary>
        public static void Init(string strLogDirectory)
        {
            if (!Directory.Exists(strLogDirectory))
            {
                Directory.CreateDirectory(strLogDirectory);
            }
            lock (logLock)
            {
                s_strLogFile = strLogDirectory + "\\" + LOGFILENAME;
            }
        }

        public static void Info(string strMessage, string strModule)
        {
            write("INFO ", strMessage, strModule);
        }

        /// <summary>
        /// An exception is written with its type, message and stack trace.
        /// </summary>
        public static void Error(object objError, string strModule)
        {
            write("ERROR", objError == null ? string.Empty : objError.ToString(), strModule);
        }

        private static void write(string strLevel, string strMessage, string strModule)
        {
            string strLine = string.Format("{0:yyyy-MM-dd HH:mm:ss,fff} [{1}] {2} {3}: {4}",
                DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, strLevel, strModule, strMessage);
            lock (logLock)
            {
                if (s_strLogFile == null)
                {
                    System.Diagnostics.Trace.WriteLine(strLine);
                    return;
                }
                File.AppendAllText(s_strLogFile, strLine + Environment.NewLine);
            }
        }
    }
}
