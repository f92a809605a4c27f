/*
 * Writes one task's parameter table to a text file for use in tests. Entries under Files and
 * TargetConfigs are cast to their known collection types and flattened into bracketed text; every
 * other entry is written as key=value. Errors while building the text are printed to the console,
 * and whatever was built is still written to a file in the current directory.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using dradaria.agent.framework;

namespace dradaria.agent.module.RemoteExecutionModule
{
    public class RemoteExecutionTaskTestUtil
    {
        /// <summary>
        /// This function will extract remote execution task parameters and dump it to a text file
        /// so that when trying unit tests, you don't need to steal task parameters from xml files and rewrite it C#
        /// How to use: -In function Worker.onReceiveTask, add a call to this function:
        /// extractTaskParametersIntoTestCase(NTaskLib.getMessageParameters(e.TaskParameters)
        /// -You'll find the parameters extracted in a text file in execution dir named "Output-datetime.txt"
        /// </summary>
        /// <param name="taskParameter">Message parameters extracted from NTaskLib.getMessageParameters</param>
        public static void extractTaskParametersIntoTestCase(Hashtable taskParameter)
        {
            string parametersOutPut = "";
            // Overwritten later by a name built from the last file in Files; that name has only
            // the day, so a second run on the same day replaces the earlier output.
            string fileNameOutPut = "Output-" + DateTime.Now.ToString("yyyy-MMM-dd-HHmmss") + ".txt";
            try
            {
                foreach (DictionaryEntry entry in taskParameter)
                {
                    // Files must be an ArrayList of ExeFile; any other type throws an
                    // InvalidCastException, and the loop stops.
                    if (entry.Key.Equals("Files"))
                    {
                        ArrayList fileList = (ArrayList)entry.Value;
                        string sbFileList = "";
                        for (int i = 0; i < fileList.Count; i++)
                        {
                            ExeFile file = (ExeFile)fileList[i];
                            sbFileList += "Digest=" + file.Digest + "|";
                            sbFileList += "FileType=" + file.FileType + "|";
                            sbFileList += "Length=" + file.Length + "|";
                            // Files are joined with " & "; for two files a and b the result is
                            // Digest=…|FileType=…|Length=…|Name=a &
                            // Digest=…|FileType=…|Length=…|Name=b.
                            if (i == (fileList.Count - 1))
                            {
                                sbFileList += "Name=" + file.Name;
                                fileNameOutPut = file.Name + "-TestCase-" + DateTime.Now.ToString("yyyy-MMM-dd") + ".txt";
                            }
                            else
                            {
                                sbFileList += "Name=" + file.Name + " & ";
                            }
                        }
                        parametersOutPut += entry.Key + "=[" + sbFileList + "]\n";
                    }
                    else if (entry.Key.Equals("TargetConfigs"))
                    {
                        Dictionary<string, Dictionary<string, string>> param = (Dictionary<string, Dictionary<string, string>>)entry.Value;
                        string line = "";
                        foreach (KeyValuePair<string, Dictionary<string, string>> pair in param)
                        {
                            string value = "";
                            foreach (KeyValuePair<string, string> innerPair in pair.Value)
                            {
                                value += innerPair.Key + "=" + innerPair.Value + "|";
                            }
                            // Removes the trailing "|": {t1: {a=1, b=2}} gives t1|a=1|b=2. An
                            // empty inner dictionary makes the length -1 and throws, which ends
                            // the loop over all parameters.
                            value = value.Substring(0, (value.Length - 1));
                            // Several targets are appended with no separator between them.
                            line += pair.Key + "|" + value;
                        }
                        parametersOutPut += entry.Key + "=[" + line + "]\n";
                    }
                    else
                    {
                        // Hashtable order is not fixed, so the line order can vary from run to
                        // run.
                        parametersOutPut += entry.Key + "=" + entry.Value + "\n";
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: " + e.Message);
            }

            try
            {
                FileInfo fileOutPut = new FileInfo(fileNameOutPut);
                // false overwrites any existing file, and the text is written in the system's
                // default encoding.
                using (StreamWriter writerOutPut = new StreamWriter(fileOutPut.FullName, false, System.Text.Encoding.Default))
                {
                    writerOutPut.WriteLine(parametersOutPut);
                    writerOutPut.Close();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: " + e.Message);
            }           
        }
    }
}
