/*
 * Helpers for remote-execution task files. They build per-task file names, ensure the script
 * directory exists and read a capped preview of a standard-output file. Only ReadTruncatedStdOut
 * uses the logger passed to the constructor. The other members are static.
 */
using System.IO;
using System;
using System.Text;

namespace dradaria.agent.framework.util
{
    public class RemoteExecutionTaskUtil
    {
        /// <summary>
        /// A public static field with no readonly, so any caller can change the line cap for all
        /// instances.
        /// </summary>
        public static int LINE_CNT = 20;

        AgentLog Logger;

        public RemoteExecutionTaskUtil(AgentLog IN_Logger)
        {
            Logger = IN_Logger;
        }

        public static string GetScriptDir()
        {
           // Creates the directory if it is missing, so callers can write into the returned path
           // at once.
           String scriptDir = Utility.ApplianceBaseDirectory + "\\" + "Temp" + "\\" + "Script";
            if (!Directory.Exists(scriptDir))
            {
                Directory.CreateDirectory(scriptDir);
            }
           return scriptDir;
        }

        /// <summary>
        /// For taskid 7 this gives "Task-7-Output". The input and standard-output names give
        /// "Task-7" and "Task-7-StdOutput".
        /// </summary>
        public static string GetRemoteExecutionOutputFileName(int taskid)
        {
            return "Task-" + taskid + "-Output";
        }

        public static string GetRemoteExecutionInputFileName(int taskid)
        {
            return "Task-" + taskid ;
        }

        public static string GetRemoteExecutionStdOutputFileName(int taskid)
        {
            return "Task-" + taskid + "-StdOutput";
        }

        //This method will read first LINE_CNT lines of stdoutput file.
        public string ReadTruncatedStdOut(string filename)
        {
            try
            {
                StringBuilder trimminedStdOut = new StringBuilder();

                int lineCnt = 0;
                bool dataTruncated = false;
                String line;
                using (StreamReader sr = new StreamReader(filename))
                {
                    // Each line is prefixed with a newline, so any non-empty result starts with
                    // one. The count is checked after appending, so with LINE_CNT at 20 a file of
                    // 21 or more lines keeps its first 21 lines and gets the truncation marker.
                    while ((line = sr.ReadLine()) != null)
                    {
                        trimminedStdOut.Append(Environment.NewLine);
                        trimminedStdOut.Append(line);
                        lineCnt++;
                        if (lineCnt > LINE_CNT)
                        {
                            dataTruncated = true;
                            break;
                        }
                    }
                }
                if (dataTruncated)
                {
                    return trimminedStdOut.Append("...[Rest of data was truncated.]").ToString();
                }
                else
                {
                    return trimminedStdOut.ToString();
                }

            }
            catch (Exception e)
            {
                // Any failure, such as a missing file or a read error, is logged and yields an
                // empty string instead of throwing.
                Logger.ErrorFormat("Failed to truncate stdoutput file.", e);
                return String.Empty;
            }
        }
    }
}
