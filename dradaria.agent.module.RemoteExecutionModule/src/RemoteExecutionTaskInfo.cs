/*
 * Holds the result of one remote task run and turns an XML task output file into the values that
 * are reported back: the exit code, the start and finish times, and the stdout and stderr text. A
 * caller builds the object with a logger and sets ResultsOutputLimitSize and
 * ResultsOutputFileUncompressedLimitSize. It then calls setProcessExecutionOutputFile for remote
 * execution tasks or setAutomationManagerTaskOutputFile for automation manager tasks. Both parse
 * the XML through loadExecutionOutputFile into shared fields and then pack the output into a
 * zipped byte array. getLimitedOutput and ShouldWeSubmitZipFile later read those same fields to
 * build a size-capped summary and to decide whether the full zip should also be sent. Failures are
 * logged and swallowed, so any field whose step failed keeps its default.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Every public method reads or writes the same private fields, so the order of calls decides
    /// what each one sees. A limit must be set before getLimitedOutput, and an output file must be
    /// loaded before the text-file builders run.
    /// </summary>
    public class RemoteExecutionTaskInfo
    {

        /// <summary>
        /// Both times default to the moment the object is built. If the XML lacks a time or its
        /// format does not parse, that construction time is what gets written and reported.
        /// </summary>
        private DateTime startTime = DateTime.Now;
        private DateTime finishTime = DateTime.Now;
        private String targetIP;
        private String username;
        /// <summary>
        /// CreateTextOutputFile treats 0 as unset. loadExecutionOutputFile overwrites this value
        /// from the XML only for non-automation files.
        /// </summary>
        private int taskId;
        /// <summary>
        /// Assigned by the two set*OutputFile methods. loadExecutionOutputFile and
        /// CreateTextOutputFileForExecutionTask both check this field, not a parameter, for null.
        /// </summary>
        private FileInfo outputFileInfo;
        /// <summary>
        /// Chooses which date format is parsed and whether the task id is taken from the XML or
        /// kept from the constructor.
        /// </summary>
        private bool isAutomationResultsFile;
        private String description;
        /// <summary>
        /// Zipped bytes built by the file IO helper. They are returned unchanged by
        /// getOutputCaptureFile.
        /// </summary>
        private Byte[] outputCaptureFile;
        private UInt32 statusCode;
        private String statusString;


        //these variables dynamically pass the info about the output from the RemoteExcution task
        private int returnCode = -1;
        /// <summary>
        /// Holds the value computed by the last getLimitedOutput call. If the limit is unset,
        /// getLimitedOutput does not reassign it, so an earlier result or the placeholder text is
        /// returned again.
        /// </summary>
        private String limitedOutput;

        protected AgentLog Logger;

        /// <summary>
        /// Supplies the XML child element names used in loadExecutionOutputFile, plus the zip and
        /// shrink helpers used by the two set*OutputFile methods.
        /// </summary>
        private RemoteExecutionTaskFileIOUtil remoteExecutionTaskUtil;

        /// <summary>
        /// Maximum number of characters kept by getLimitedOutput. The value -1 means unset and
        /// makes getLimitedOutput log an error instead of truncating.
        /// </summary>
        private int resultsOutputLimitSize;
        /// <summary>
        /// Passed as the size limit to the helper's zip and shrink calls. The constructors start it
        /// at -1.
        /// </summary>
        private int resultsOutputFileUncompressedLimitSize;
        /// <summary>
        /// Text read from the XML stderr and stdout elements. The automation path reuses the stdout
        /// field as a file path and later replaces one of the two with file content.
        /// </summary>
        private String processReturenedErrorString;
        private String processReturenedOutputString;
        /// <summary>
        /// getLimitedOutput is the only code here that assigns this field, and it only ever assigns
        /// true.
        /// </summary>
        private bool shouldWeSubmitZipFile;

        #region Constructors

        /// <summary>
        /// Leaves taskId at 0 and isAutomationResultsFile false, so the task id will come from the
        /// XML when a file is loaded.
        /// </summary>
        public RemoteExecutionTaskInfo(AgentLog IN_Logger)
        {
            Logger = IN_Logger;
            remoteExecutionTaskUtil = new RemoteExecutionTaskFileIOUtil(Logger);
            isAutomationResultsFile = false;
            //used for AutomationManager tasks
            resultsOutputLimitSize = -1;
            resultsOutputFileUncompressedLimitSize = -1;
            // int.MinValue replaces the field initializer's -1. It stays until the XML supplies an
            // exit code or setReturnCode is called.
            returnCode = int.MinValue;
        }

        /// <summary>
        /// When IN_isAutomationResultsFile is true, loadExecutionOutputFile leaves IN_taskId as
        /// given and parses times with the numeric-month, UTC-to-local format.
        /// </summary>
        public RemoteExecutionTaskInfo(AgentLog IN_Logger, int IN_taskId, bool IN_isAutomationResultsFile)
        {
            Logger = IN_Logger;
            this.taskId = IN_taskId;
            isAutomationResultsFile = IN_isAutomationResultsFile;
            remoteExecutionTaskUtil = new RemoteExecutionTaskFileIOUtil(Logger);
            resultsOutputLimitSize = -1;
            resultsOutputFileUncompressedLimitSize = -1;
            returnCode = int.MinValue;
        }

        private RemoteExecutionTaskInfo() { }

        #endregion

        #region Load execution data from the Output File that has been passed to us

        /// <summary>
        /// Parses outputFileInfo as XML and copies the task id, stderr, stdout, start time, finish
        /// time and exit code into fields. Each value is checked and logged separately, so a bad
        /// time leaves the other values loaded. Any exception while loading or reading the elements
        /// ends the whole load, and fields not yet set keep their previous values.
        /// </summary>
        private void loadExecutionOutputFile()
        {
            if (outputFileInfo != null)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(outputFileInfo.FullName);
                    XmlElement root = doc.DocumentElement;
                    // The absolute path matches only the document element, and only when it is
                    // named TaskOutput. The loop therefore runs once or not at all. When it does
                    // not run, all three temporary strings stay null and each is logged as not
                    // read.
                    XmlNodeList tasks = root.SelectNodes("/TaskOutput");

                    int tmpReturnCodeInt = -1;

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("RemoteExecutionTaskInfo(loadExecutionOutputFile): Starting to load output file.");
                    }

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("RemoteExecutionTaskInfo: Loaded file: " + outputFileInfo.FullName);
                    }

                    String tmpReturnCodeString = null;
                    String tmpFinishTimeString = null;
                    String tmpStartTimeString = null;

                    foreach (XmlNode task in tasks)
                    {
                        if (!isAutomationResultsFile)
                        {
                            // The child indexer returns null for a missing element and Int32.Parse
                            // throws on non-numeric text. Either failure jumps to the outer catch
                            // and skips the remaining fields.
                            taskId = Int32.Parse(task[remoteExecutionTaskUtil.TASK_ID].InnerText);
                        }

                        processReturenedErrorString = task[remoteExecutionTaskUtil.STD_ERROR].InnerText;
                        processReturenedOutputString = task[remoteExecutionTaskUtil.STD_OUTPUT].InnerText;

                        tmpStartTimeString = task[remoteExecutionTaskUtil.START_TIME].InnerText;
                        tmpFinishTimeString = task[remoteExecutionTaskUtil.FINISH_TIME].InnerText;
                        tmpReturnCodeString = task[remoteExecutionTaskUtil.EXIT_CODE].InnerText;

                    }

                    if (!string.IsNullOrEmpty(tmpReturnCodeString))
                    {
                        // TryParse sets its out value to 0 when it fails, so an exit code text
                        // such as "abc" gives returnCode 0, not -1.
                        Int32.TryParse(tmpReturnCodeString, out tmpReturnCodeInt);
                        returnCode = tmpReturnCodeInt;
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RemoteExecutionTaskInfo: Return Code: {0}", returnCode);
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Return Code was not read from the output file");
                        }
                    }


                    if (!string.IsNullOrEmpty(tmpStartTimeString))
                    {
                        DateTime tmpStartTime = DateTime.MinValue;
                        try
                        {
                            //Automation Manager Task Time values are in a different format than Remote Execution Task Values
                            if (!isAutomationResultsFile)
                            {
                                // The three-letter month pattern is matched against the current
                                // culture because the provider is null. The parsed time is kept as
                                // is, without zone conversion.
                                tmpStartTime = DateTime.ParseExact(tmpStartTimeString, "yyyy-MMM-dd HH:mm:ss", null);
                            }
                            else
                            {
                                // ParseExact gives a time of unspecified kind, which ToLocalTime
                                // treats as UTC. In a UTC+2 zone, for example, a value of 10:00:00
                                // becomes 12:00:00.
                                tmpStartTime = DateTime.ParseExact(tmpStartTimeString, "yyyy-MM-dd HH:mm:ss", null).ToLocalTime();
                            }

                            startTime = tmpStartTime;

                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("RemoteExecutionTaskInfo: Process start time: {0}", startTime);
                            }
                        }
                        catch (Exception dtParseException)
                        {
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Processing start time {0}, Exception:{1} ", tmpStartTimeString, dtParseException.Message);
                            }
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Process start time was not read from the output file");
                        }
                    }


                    if (!string.IsNullOrEmpty(tmpFinishTimeString))
                    {
                        // Same steps as for the start time. A parse failure leaves finishTime at
                        // its default.
                        DateTime tmpFinishTime = DateTime.MinValue;
                        try
                        {
                            //Automation Manager Task Time values are in a different format than Remote Execution Task Values
                            if (!isAutomationResultsFile)
                            {
                                tmpFinishTime = DateTime.ParseExact(tmpFinishTimeString, "yyyy-MMM-dd HH:mm:ss", null);
                            }
                            else
                            {
                                tmpFinishTime = DateTime.ParseExact(tmpFinishTimeString, "yyyy-MM-dd HH:mm:ss", null).ToLocalTime();
                            }


                            finishTime = tmpFinishTime;

                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("RemoteExecutionTaskInfo: Process finish time: {0}", finishTime);
                            }
                        }
                        catch (Exception dtParseException)
                        {
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Processing finish time {0}, Exception:{1} ", tmpFinishTimeString, dtParseException.Message);
                            }
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Process finish time was not read from the output file");
                        }
                    }


                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("RemoteExecutionTaskInfo: Finished loading output file.");
                    }

                }
                catch (Exception loadXmlException)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("RemoteExecutionTaskInfo: 101 loadExecutionOutputFile() *** ERROR Failed to load file: {0}", loadXmlException.Message);
                    }
                }
            }
            else
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Output file was not set for loading. It was null.");

                }
            }
        }


        /// <summary>
        /// Builds the short result text, giving the error stream precedence over the output stream.
        /// With limit 2000, a 3500-character error text returns its first 2000 characters and sets
        /// the zip flag. A 500-character text with 25 split entries is returned whole and also sets
        /// the flag. Short text is returned whole without changing the flag. Empty or unset results
        /// fall back to the placeholder.
        /// </summary>
        public String getLimitedOutput()
        {
            if (!string.IsNullOrEmpty(processReturenedErrorString))
            {
                if (resultsOutputLimitSize != -1)
                {
                    try
                    {
                        // Split breaks on each newline character separately. Where
                        // Environment.NewLine is \r\n, every line break adds an empty entry, so 20
                        // entries is reached at about 10 lines.
                        long numberOfLinesOfOutput = processReturenedErrorString.Split(Environment.NewLine.ToCharArray()).LongLength;

                        // Characters beyond the limit are dropped from the summary, so the flag
                        // marks that the full zip should be sent.
                        if (resultsOutputLimitSize < processReturenedErrorString.Length)
                        {
                            limitedOutput = processReturenedErrorString.Substring(0, resultsOutputLimitSize);
                            shouldWeSubmitZipFile = true;
                        }
                        else if (numberOfLinesOfOutput >= 20)
                        {
                            limitedOutput = processReturenedErrorString;
                            shouldWeSubmitZipFile = true;
                        }
                        else
                        {
                            limitedOutput = processReturenedErrorString;
                        }
                    }
                    catch (Exception exc)
                    {
                        limitedOutput = processReturenedErrorString;
                        shouldWeSubmitZipFile = true;
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: getLimitedOutput() *** ERROR Failed to set limited output string. Will return everything that was in error stream. Error: {0}", exc.Message);
                        }
                    }

                }
                else
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("RemoteExecutionTaskInfo: getLimitedOutput() *** ERROR Results Output Limit Size was not set.");
                    }
                }
            }
            else if (!string.IsNullOrEmpty(processReturenedOutputString))
            {
                //UploadTaskResult has a max of only 2k chars...upload all of the error output.Limit the OutputCapture file upload
                if (resultsOutputLimitSize != -1)
                {
                    try
                    {
                        long numberOfLinesOfOutput = processReturenedOutputString.Split(Environment.NewLine.ToCharArray()).LongLength;

                        // Same truncation and line-count rules as for the error text, applied to
                        // stdout.
                        if (resultsOutputLimitSize < processReturenedOutputString.Length)
                        {
                            limitedOutput = processReturenedOutputString.Substring(0, resultsOutputLimitSize);
                            shouldWeSubmitZipFile = true;
                        }
                        else if (numberOfLinesOfOutput >= 20)
                        {
                            limitedOutput = processReturenedOutputString;
                            shouldWeSubmitZipFile = true;
                        }
                        else
                        {
                            limitedOutput = processReturenedOutputString;
                        }
                    }
                    catch (Exception exc)
                    {
                        limitedOutput = processReturenedOutputString;
                        shouldWeSubmitZipFile = true;
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: getLimitedOutput() *** ERROR Failed to set limited output string. Will return everything that was in output stream. Error: {0}", exc.Message);
                        }
                    }

                }
                else
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("RemoteExecutionTaskInfo: getLimitedOutput() *** ERROR Results Output Limit Size was not set.");
                    }
                }
            }

            // Reached when both streams are empty, or when nothing has been assigned yet.
            if (string.IsNullOrEmpty(limitedOutput))
            {
                limitedOutput = "Task did not produce any output.";
            }

            return limitedOutput;
        }

        /*
         * used by Remote Execution
         */
        public void setProcessExecutionOutputFile(FileInfo IN_outputFileInfo, String accountWithDomain)
        {
            try
            {
                // The order matters: the XML must be loaded first, because the formatted text file
                // is built from the fields it fills. The zip then reads that text file, and only
                // after the zip succeeds is the XML deleted. If any step throws, the later steps
                // are skipped and the XML file stays on disk.
                outputFileInfo = IN_outputFileInfo;
                loadExecutionOutputFile();

                FileInfo tmpPlainFileInfo = CreateTextOutputFileForExecutionTask(outputFileInfo, accountWithDomain);
                // The zip comes from the formatted text file, not the XML. A null return from the
                // builder would throw here and be caught below.
                outputCaptureFile = remoteExecutionTaskUtil.CreateZipedOutputFileAsLimitedByteArray(tmpPlainFileInfo.FullName, resultsOutputFileUncompressedLimitSize);

                //at this point, the byte array contains the zip file, so delete the file from the dist.
                File.Delete(outputFileInfo.FullName);
            }
            catch (Exception exc)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("RemoteExecutionTaskInfo: setProcessExecutionOutputFile() *** ERROR Failed to process execution output file: {0}", exc.Message);
                }
            }
        }

        /*
         * used by Automation Manager Task
         */
        public void setAutomationManagerTaskOutputFile(FileInfo IN_outputFileInfo)
        {
            try
            {
                // Automation path. After loading, the stdout field holds a path to the output
                // file, not the output text itself.
                outputFileInfo = IN_outputFileInfo;
                loadExecutionOutputFile();


                // The stdout value is passed as the file to zip before it is overwritten below.
                outputCaptureFile = remoteExecutionTaskUtil.CreateZipedOutputFileAsLimitedByteArray(processReturenedOutputString, resultsOutputFileUncompressedLimitSize);

                //set only a limited string for the AM
                if (processReturenedErrorString.Equals("Success"))
                {
                    // The error text decides which field gets the shrunk file content: "Success"
                    // fills stdout and clears stderr, and anything else fills stderr and clears
                    // stdout. If no error text was loaded, Equals throws on null and the catch
                    // below logs it.
                    FileInfo tmpSuccessFileInfo = remoteExecutionTaskUtil.CreateSmallerFile(new FileInfo(processReturenedOutputString), resultsOutputFileUncompressedLimitSize);
                    String tmpProcessReturenedSuccessOutputString = File.ReadAllText(tmpSuccessFileInfo.FullName);
                    // After this step getLimitedOutput sees only the stdout text, because stderr
                    // is null.
                    this.processReturenedOutputString = tmpProcessReturenedSuccessOutputString;
                    //null out the non-applicable var
                    this.processReturenedErrorString = null;
                }
                else  //there was an error( it wasn't zero )
                {
                    FileInfo tmpErrorFileInfo = remoteExecutionTaskUtil.CreateSmallerFile(new FileInfo(processReturenedOutputString), resultsOutputFileUncompressedLimitSize);
                    String tmpProcessReturenedErrorOutputString = File.ReadAllText(tmpErrorFileInfo.FullName);
                    //null out the non-applicable var
                    this.processReturenedOutputString = null;
                    // Both branches read the same file, named by the stdout path. Only the field
                    // that receives its content differs.
                    this.processReturenedErrorString = tmpProcessReturenedErrorOutputString;
                }

            }
            catch (Exception exc)
            {
                // The message names the remote execution method even though it is logged from the
                // automation path.
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("RemoteExecutionTaskInfo: setProcessExecutionOutputFile() *** ERROR Failed to process execution output file: {0}", exc.Message);
                }
            }
        }

        /// <summary>
        /// Writes labelled lines for the task id, exit code, times, stdout and stderr to fileName.
        /// It returns the new file, or null when fileName is empty or writing fails. Values that
        /// are unset are logged as errors and left out.
        /// </summary>
        public FileInfo CreateTextOutputFile(String fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                try
                {
                    StreamWriter sw = File.CreateText(fileName);
                    // A task id of 0 counts as unset and its line is left out.
                    if (taskId != 0)
                    {
                        sw.WriteLine("Task ID: " + taskId);
                        sw.Write(Environment.NewLine);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RemoteExecutionTaskInfo: Task ID: {0}", taskId);
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Task ID was not read from the output file");
                        }
                    }

                    // Only -1 is treated as missing. 0 and other negative codes are written.
                    if (returnCode != -1)
                    {
                        sw.WriteLine("Exit Code: " + returnCode);
                        sw.Write(Environment.NewLine);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RemoteExecutionTaskInfo: Return Code: {0}", returnCode);
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Return Code was not read from the output file");
                        }
                    }

                    // DateTime.ToString never returns an empty string, so the start and finish
                    // lines are always written.
                    if (!string.IsNullOrEmpty(startTime.ToString()))
                    {
                        sw.WriteLine("Start Time: " + startTime.ToString());
                        sw.Write(Environment.NewLine);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RemoteExecutionTaskInfo: Process start time: {0}", startTime.ToString());
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Process start time was not read from the output file");
                        }
                    }

                    if (!string.IsNullOrEmpty(finishTime.ToString()))
                    {
                        sw.WriteLine("Finish Time: " + finishTime.ToString());
                        sw.Write(Environment.NewLine);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RemoteExecutionTaskInfo: Process finish time: {0}", finishTime.ToString());
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Process finish time was not read from the output file");
                        }
                    }

                    // The property reads the same field as processReturenedOutputString.
                    if (!string.IsNullOrEmpty(ProcessReturenedOutputString))
                    {
                        sw.WriteLine("Console Output: " + this.ProcessReturenedOutputString);
                        sw.Write(Environment.NewLine);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RemoteExecutionTaskInfo: Process Returened Output length: {0}", (this.ProcessReturenedOutputString.Length));
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Process' Returened Output was not read from the output file");
                        }
                    }

                    if (!string.IsNullOrEmpty(ProcessReturenedErrorString))
                    {
                        sw.WriteLine("Error Output: " + this.ProcessReturenedErrorString);
                        sw.Write(Environment.NewLine);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RemoteExecutionTaskInfo: Process Returened Error Output length: {0}", (this.ProcessReturenedErrorString.Length));
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Process' Returened Error Output was not read from the output file");
                        }
                    }


                    // Close flushes the writer before FileInfo is built, so the returned length
                    // reflects the full content.
                    sw.Close();
                    FileInfo tmpFileInfo = new FileInfo(fileName);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("RemoteExecutionTaskInfo: Finished loading output file.");
                    }
                    return tmpFileInfo;
                }
                catch (Exception loadXmlException)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("RemoteExecutionTaskInfo: CreateTextOutputFile(string fileName) *** ERROR Failed to load file: {0}", loadXmlException.Message);
                    }
                }
            }
            else
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Output file was not set for loading. Parameter was null.");

                }
            }
            // Reached on an empty file name or after a failure while writing.
            return null;
        }

        /// <summary>
        /// Writes a "-Formatted.txt" copy of the task result next to the XML and can grant one
        /// account full control of it. The null check reads the field outputFileInfo;
        /// setProcessExecutionOutputFile has just set it to the same object as IN_outputFileInfo.
        /// Returns the new file, the original file if writing fails, or null when no file is set.
        /// </summary>
        private FileInfo CreateTextOutputFileForExecutionTask(FileInfo IN_outputFileInfo, String accountWithDomain)
        {
            if (outputFileInfo != null)
            {
                try
                {
                    Logger.DebugFormat("CreateTextOutputFileForExecutionTask: START");

                    Logger.DebugFormat("CreateTextOutputFileForExecutionTask: IN_outputFileInfo.DirectoryName: " + IN_outputFileInfo.DirectoryName);
                    Logger.DebugFormat("CreateTextOutputFileForExecutionTask: IN_outputFileInfo.Name: " + IN_outputFileInfo.Name);
                    Logger.DebugFormat("CreateTextOutputFileForExecutionTask: IN_outputFileInfo.Extension: " + IN_outputFileInfo.Extension);

                    // The full name including its extension is kept, so "dir\out.xml" gives
                    // "dir\out.xml-Formatted.txt".
                    string tmpName = IN_outputFileInfo.DirectoryName + @"\" + IN_outputFileInfo.Name + "-Formatted.txt";

                    //this is necessary to create the file and close the fileStream so the chmod below can be applied to the file
                    using (FileStream testFileStreamForFullControlPerms = File.Create(tmpName))
                    {
                    }

                    // A null or empty account skips the permission step. The file then has only
                    // the permissions it received on creation.
                    if (!String.IsNullOrEmpty(accountWithDomain))
                    {
                        //add full control to the task output file for DOMAIN\REMOTE_ACCOUNT
                        try
                        {
                            // Read-modify-write: the current ACL is fetched, an allow rule is
                            // added, and the ACL is written back. A failure here is logged, and
                            // the text is still written.
                            FileSecurity tmpFileSecToAdd = File.GetAccessControl(tmpName);
                            tmpFileSecToAdd.AddAccessRule(new FileSystemAccessRule(accountWithDomain, FileSystemRights.FullControl, AccessControlType.Allow));
                            File.SetAccessControl(tmpName, tmpFileSecToAdd);


                            if (Logger.IsInfoEnabled)
                            {
                                Logger.InfoFormat("Created formatted outputfile: {0} ", tmpName);
                                Logger.InfoFormat("Formatted output file has full control for user: {0} ", accountWithDomain);
                            }
                        }
                        catch (Exception fileSetPermissionsErr)
                        {
                            if (Logger.IsErrorEnabled)
                            {

                                Logger.ErrorFormat(" *** ERROR *** Failed to add full control to file. Error: {0}", fileSetPermissionsErr.Message);
                            }
                        }
                    }
                    else
                    {
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.InfoFormat("Created formatted outputfile:{0}", tmpName);
                        }
                    }

                    // Opens the file created above and overwrites it from the start. The writer is
                    // closed before the FileInfo below is built.
                    StreamWriter sw = new System.IO.StreamWriter(tmpName);

                    // Int32.ToString never returns an empty string, so these lines are always
                    // written. That includes task id 0, and int.MinValue when no exit code was
                    // read.
                    if (!string.IsNullOrEmpty(taskId.ToString()))
                    {
                        sw.WriteLine("Task ID: " + taskId);
                        sw.Write(Environment.NewLine);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RemoteExecutionTaskInfo: Task ID: {0}", taskId);
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Task ID was not read from the output file");
                        }
                    }

                    if (!string.IsNullOrEmpty(returnCode.ToString()))
                    {
                        sw.WriteLine("Exit Code: " + returnCode);
                        sw.Write(Environment.NewLine);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RemoteExecutionTaskInfo: Return Code: {0}", returnCode);
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Return Code was not read from the output file");
                        }
                    }

                    if (!string.IsNullOrEmpty(startTime.ToString()))
                    {
                        sw.WriteLine("Start Time: " + startTime.ToString());
                        sw.Write(Environment.NewLine);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RemoteExecutionTaskInfo: Process start time: {0}", startTime.ToString());
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Process start time was not read from the output file");
                        }
                    }

                    if (!string.IsNullOrEmpty(finishTime.ToString()))
                    {
                        sw.WriteLine("Finish Time: " + finishTime.ToString());
                        sw.Write(Environment.NewLine);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RemoteExecutionTaskInfo: Process finish time: {0}", finishTime.ToString());
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Process finish time was not read from the output file");
                        }
                    }

                    if (!string.IsNullOrEmpty(processReturenedOutputString))
                    {
                        sw.WriteLine("Console Output: ");
                        sw.Write(Environment.NewLine);

                        //var to hold the output file saved to file for the stdout - created by bat wrapper
                        String tmpStdOutputFileName = RemoteExecutionTaskUtil.GetScriptDir() + "\\" + RemoteExecutionTaskUtil.GetRemoteExecutionStdOutputFileName(taskId);
                        // The stdout file in the script directory is preferred over the XML text.
                        // The text is used only when that file is missing or cannot be read.
                        if (File.Exists(tmpStdOutputFileName))
                        {
                            // Copy the file contents into the formatted output file if the file is found
                            try
                            {
                                using (StreamReader stdReader = new StreamReader(tmpStdOutputFileName))
                                {
                                    // Copies the file in 10000-character chunks, so a large stdout
                                    // file is never held in memory as one string.
                                    char[] buffer = new char[10000];
                                    int dataRead;
                                    while ((dataRead = stdReader.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        sw.Write(buffer, 0, dataRead);
                                    }
                                }
                            }
                            catch (Exception bufferErr)
                            {
                                // If reading fails partway, the chunks already copied stay in the
                                // output, and the XML stdout text is appended after them.
                                if (Logger.IsInfoEnabled)
                                {
                                    Logger.InfoFormat("RemoteExecutionTaskInfo: error loading stdoutput file: {0}", bufferErr.Message);
                                }
                                // stick with default value for output if there is an error
                                sw.Write(processReturenedOutputString);
                            }
                        }
                        else
                        {
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.InfoFormat("RemoteExecutionTaskInfo: stdoutput file doesn't exist.");
                            }
                            // stick with default value for output if there is not file to read from
                            sw.Write(processReturenedOutputString);
                        }

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RemoteExecutionTaskInfo: Process Returned Output length: {0}", (this.ProcessReturenedOutputString.Length));
                        }
                    }
                    else
                    {
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.InfoFormat("RemoteExecutionTaskInfo: Process Returned Output was not read from the output file");
                        }
                    }

                    // The error text is written inline after its label, not copied from a separate
                    // file.
                    if (!string.IsNullOrEmpty(processReturenedErrorString))
                    {
                        sw.WriteLine("Error Output: " + this.ProcessReturenedErrorString);
                        sw.Write(Environment.NewLine);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("RemoteExecutionTaskInfo: Process Returned Error Output length: {0}", (this.ProcessReturenedErrorString.Length));
                        }
                    }
                    else
                    {
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.InfoFormat("RemoteExecutionTaskInfo: Process Returned Error Output was not read from the output file");
                        }
                    }


                    // Close flushes all buffered text before the file is returned.
                    sw.Close();
                    FileInfo tmpFileInfo = new FileInfo(tmpName);

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("RemoteExecutionTaskInfo: Finished loading output file.");
                    }
                    return tmpFileInfo;
                }
                catch (Exception loadXmlException)
                {
                    // Both exits from this catch hand back the unformatted input file: the return
                    // inside the logging check, or the final return below.
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("RemoteExecutionTaskInfo: CreateTextOutputFileForExecutionTask(FileInfo IN_outputFileInfo) *** ERROR Failed to load file: {0}", loadXmlException.Message);
                        //use the raw file if we cannot create the formatted file
                        Logger.ErrorFormat("RemoteExecutionTaskInfo: CreateTextOutputFileForExecutionTask(FileInfo IN_outputFileInfo) *** ERROR Failed to created formatted file. Returning original not formatted file.");
                        return IN_outputFileInfo;
                    }
                }
            }
            else
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("RemoteExecutionTaskInfo: *** ERROR Output file was not set for loading. Parameter was null.");
                }
                // No output file was set, so the caller receives null.
                return null;
            }
            // Reached only from the catch above when error logging is off.
            return IN_outputFileInfo;
        }

        

        #endregion

        #region Getters and Setters


        /// <summary>
        /// Returns the parsed start time, or the construction-time default if none was parsed.
        /// </summary>
        public DateTime getStartTime()
        {
            return startTime;
        }


        public void setStartTime(DateTime IN_startTime)
        {
            startTime = IN_startTime;
        }

        public DateTime getFinishTime()
        {
            return finishTime;
        }


        public void setFinishTime(DateTime IN_finishTime)
        {
            finishTime = IN_finishTime;
        }


        public String getTargetIP()
        {
            return targetIP;
        }

        public void setTargetIP(String IN_targetIP)
        {
            this.targetIP = IN_targetIP;
        }


        public String getUserName()
        {
            return username;
        }

        public void setUserName(String IN_username)
        {
            this.username = IN_username;
        }


        public void setTaskId(int IN_taskId)
        {
            this.taskId = IN_taskId;
        }


        public int getTaskId()
        {
            return taskId;
        }


        public String getDescription()
        {
            return description;
        }


        public void setDescription(String IN_description)
        {
            this.description = IN_description;
        }


        public byte[] getOutputCaptureFile()
        {
            return outputCaptureFile;
        }

        /// <summary>
        /// Returns the array it stores, so a call can be chained.
        /// </summary>
        public byte[] SetZippedOutputCaptureFile(byte[] IN_outputCaptureFile)
        {
            return outputCaptureFile = IN_outputCaptureFile;
        }


        public UInt32 getStatusCode()
        {
            return this.statusCode;
        }


        public void setStatusCode(UInt32 IN_statusCode)
        {
            this.statusCode = IN_statusCode;
        }

        public void setStatusString(String IN_statusString)
        {
            this.statusString = IN_statusString;
        }

        public String getStatusString()
        {
            return statusString;
        }

        /// <summary>
        /// int.MinValue means no exit code was read or set. 0 can also come from an exit code text
        /// that failed to parse.
        /// </summary>
        public int getReturnCode()
        {
            return returnCode;
        }

        public void setReturnCode(int IN_returnCode)
        {
            this.returnCode = IN_returnCode;
        }


        public FileInfo getOutputFileInfo()
        {
            return this.outputFileInfo;
        }

        /// <summary>
        /// -1 means unset. getLimitedOutput then logs an error and does not truncate.
        /// </summary>
        public int ResultsOutputLimitSize
        {
            get { return resultsOutputLimitSize; }
            set { resultsOutputLimitSize = value; }

        }
        /// <summary>
        /// Passed to the helper's zip and shrink calls. It must be set before either set*OutputFile
        /// method runs to take effect.
        /// </summary>
        public int ResultsOutputFileUncompressedLimitSize
        {
            get { return resultsOutputFileUncompressedLimitSize; }
            set { resultsOutputFileUncompressedLimitSize = value; }

        }

        /// <summary>
        /// On the automation path, only one of the two strings is non-null after loading succeeds.
        /// </summary>
        public string ProcessReturenedErrorString
        {
            get { return processReturenedErrorString; }
            set { processReturenedErrorString = value; }
        }

        public string ProcessReturenedOutputString
        {
            get { return processReturenedOutputString; }
            set { processReturenedOutputString = value; }
        }

        /// <summary>
        /// Calls getLimitedOutput first, because that call is what sets the flag. As a side effect,
        /// limitedOutput is recomputed too.
        /// </summary>
        public bool ShouldWeSubmitZipFile()
        {
            getLimitedOutput();

            return shouldWeSubmitZipFile;
        }

        #endregion
    }

}
