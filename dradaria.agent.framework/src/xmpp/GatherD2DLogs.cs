/*
 * Gathers diagnostics about an installed backup product and the Windows host into one output
 * folder: a summary file with OS and product version plus vssadmin, service query and diskpart
 * output, an msinfo32 report, a process listing, a dump of the product's registry tree and recent
 * Application and System event log entries. Execute runs these steps in a fixed order and then
 * looks up the install directory to build the list of directories it returns. Each step records
 * its failures as strings in one error list that is passed along, so a failing step does not stop
 * the next, and the list is written to errorLog.log at the end. All helpers log through a static
 * logger that Execute sets, so Execute must run first, and concurrent runs share that field.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;
using dradaria.agent.framework.util;


namespace dradaria.agent.framework.xmpp
{
    /// <summary>
    /// All members are static; the only state kept between calls is the logger field.
    /// </summary>
    public class GatherD2DLogs
    {
        /// <summary>
        /// Assigned by each Execute call and used by every method here, including the public
        /// ExecuteCommand.
        /// </summary>
        static private AgentLog logger;

        /// <summary>
        /// This method will collect the information about the CA D2D setup.
        /// This method was created for ading additional setup for CA D2D.
        /// </summary>
        /// <returns></returns>
        public static List<string> Execute(string D2DLogPath, AgentLog _logger)
        {
            List<string> errorList = new List<string>();

            logger = _logger;

            //path to Gather the CA Logs.
            List<string> NewDirectoriesToCreate = new List<string>();
            string CADir = null;

            //Creat the directory if needed.
            if (!Directory.Exists(D2DLogPath))
            {
                //Create the directory
                try
                {
                    Directory.CreateDirectory(D2DLogPath);
                }
                catch (Exception e)
                {
                    logger.ErrorFormat("GatherD2DLogs.Execute => Failed to create directory at location {0}", D2DLogPath);
                    logger.ErrorFormat("GatherD2DLogs.Execute Exception => {0}", e.Message);
                    // At this point the directory list is still empty, so a caller gets an empty
                    // list when the output folder cannot be created; the error is only logged
                    // because there is no folder to write errorLog.log into.
                    return NewDirectoriesToCreate;
                }
            }

            // This step also produces MSInfo.nfo and ProcessInfo.txt besides D2Dinfo.log, since
            // its helpers write their own files into the same folder.
            GetD2DMiscInfo(D2DLogPath, errorList);

            ReadCARegistryKeys(D2DLogPath, errorList);

            // The true flag limits each export to recent entries, see ExportEventLog.
            ExportEventLog("Application", D2DLogPath, true, errorList);
            ExportEventLog("System", D2DLogPath, true, errorList);

            // The null passed in is what comes back when neither the registry nor the default
            // folder yields a path.
            CADir = GetCAInstallDir(CADir, errorList);

            // The output folder is listed before the install lookup, so even the early return
            // below hands it back.
            NewDirectoriesToCreate.Add(D2DLogPath);
            if (CADir == null)
            {
                String error = "CA Dir Cannot be found.";
                errorList.Add(error);
                logger.Error(error);
                // The error file is written before returning, so the missing install directory is
                // recorded in it.
                CreateErrorLogFile(D2DLogPath, errorList);

                return NewDirectoriesToCreate;
            }

            // Plain string concatenation with backslashes; the install path from the registry is
            // used as stored.
            string[] D2DSubDir = new string[] { CADir + "\\Logs", CADir + "\\Configuration", CADir + "\\TOMCAT\\conf", CADir + "\\TOMCAT\\logs" };
            foreach (string subDir in D2DSubDir)
            {
                NewDirectoriesToCreate.Add(subDir);
            }

            // Writes nothing when no step reported an error, because CreateErrorLogFile returns
            // early on an empty list.
            CreateErrorLogFile(D2DLogPath, errorList);

            return NewDirectoriesToCreate;

        }  // END OF FUNCTION  ExportD2DGather

        /// <summary>
        /// Collects miscellaneous information about the CA D2D setup.
        /// </summary>
        /// <param name="D2DLogPath"></param>
        private static void GetD2DMiscInfo(string D2DLogPath, List<string> errorList)
        {
            // One handler covers the whole summary; an exception in any step below skips the
            // remaining steps and is recorded as a single error.
            try
            {
                StreamWriter D2DFile;

                // write the data related to the CA D2D providers into the D2D.log file

                FileInfo D2DFileInfo = new FileInfo(D2DLogPath + "\\D2Dinfo.log");
                // CreateText overwrites a D2Dinfo.log left by an earlier run.
                D2DFile = D2DFileInfo.CreateText();

                D2DFile.WriteLine("CA TROUBLESHOOTING INFORMATION");
                D2DFile.WriteLine("==============================");
                D2DFile.WriteLine();

                D2DFile.WriteLine("The OS version is :::: " + Environment.OSVersion.ToString());

                RegistryKey CARsKey = null;

                try
                {
                    // OpenSubKey returns null when the key is missing, which skips the version
                    // line below without recording an error.
                    CARsKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CA\\CA Arcserve D2D\\Version");
                }
                catch (Exception e)
                {
                    String error = String.Format("Execetpion Reading the registry key {0}", e.ToString());
                    errorList.Add(error);
                    logger.Error(error);
                }


                if (CARsKey != null)
                {
                    // Missing values read as null and concatenate as empty text, so an absent
                    // Minor shows as two dots in a row.
                    D2DFile.WriteLine("The D2D Version is :::: " + CARsKey.GetValue("Major") + "." +
                        CARsKey.GetValue("Minor") + "." + CARsKey.GetValue("Build"));
                }

                D2DFile.WriteLine();
                D2DFile.WriteLine(" VSSADMIN LIST WRITER OUTPUT:");
                D2DFile.WriteLine(" ~~~~~~~~~~~~~~~~~~~~~~~~~~~");
                D2DFile.WriteLine();

                // The msinfo32 report goes to its own file in the folder, not into the summary.
                GetMSINFO32(D2DLogPath, D2DFile, errorList);

                if (Utility.Is64BitWindows())
                {
                    // Only a note is written; the same vssadmin and sc commands still run next on
                    // 64-bit systems.
                    D2DFile.WriteLine("NOTE: This is a 64 bit environment. The VSS commands below will not work in this environment. Please run the \"VSS_Health.bat\" to get this information.");
                }

                GetMiscCommandOutput32bit(D2DLogPath, D2DFile, errorList);

                // Process data is written to ProcessInfo.txt, not to the summary.
                GetProcessData(D2DLogPath, errorList);


                // Diskpart output is appended to the summary after the command output above.
                GetDiskPartitionInfo(D2DFile, D2DLogPath, errorList);

                D2DFile.Close();
            }
            catch (Exception ex)
            {
                string error = String.Format("GatherD2DLogs => Error creating or exporting to the D2Dlog file. Exiting Method {0}", ex.Message);
                errorList.Add(error);

                logger.Error(error);
            }

        }  //END GetD2DmMscInfo


        /// <summary>
        /// Runs msinfo32 to save a full system report as an .nfo file in the output folder, waiting
        /// a bounded time for it.
        /// </summary>
        private static void GetMSINFO32(string path, StreamWriter file, List<string> errorList)
        {
            string msinfoFileName = "MSInfo.nfo";

            //delete existing file
            try
            {
                // Removing the old report makes the existence check after the wait reflect this
                // run only.
                if (File.Exists(path + "\\MSInfo.nfo"))
                {
                    File.Delete(path + "\\MSInfo.nfo");
                }
            }
            catch (Exception err)
            {
                string error = String.Format("Unable to delete previous MSINFO file {0}", err.Message);
                errorList.Add(error);
                logger.Error(error);

                //if there is a issue deleteing the most recent file append the date so we still gather msinfo
                msinfoFileName = AppendDate(msinfoFileName);

                error = String.Format("Saving MSINFO as {0}", msinfoFileName);
                errorList.Add(error);
                logger.Error(error);
            }

            string msinfoPath = path + "\\" + msinfoFileName;

            //Generate the MSInfo
            string strCommandToSend = "msinfo32";
            // The path is quoted because the output folder may contain spaces.
            string args = " /nfo \"" + msinfoPath + "\"";
            Process process = new Process();
            process.EnableRaisingEvents = false;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.FileName = strCommandToSend;
            process.StartInfo.Arguments = args;
            logger.InfoFormat("Running the command line: {0} {1}", strCommandToSend, args);
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardError = true;

            try
            {
                process.Start();

                // wait for up to 5 minutes for msinfo to finish
                process.WaitForExit(300000);

                // The process is killed only when the report file already exists, i.e. msinfo32
                // has written its output but not exited within the wait.
                if (File.Exists(msinfoPath))
                {
                    logger.Info("MSinfo created properly");

                    if (!process.HasExited)
                    {
                        string error = String.Format("MSInfo process still running. Killing Process");
                        errorList.Add(error);
                        logger.Error(error);
                        try
                        {
                            process.Kill();
                        }
                        catch (Exception err)
                        {
                            error = String.Format("Unable to kill process {0}", err.Message);
                            errorList.Add(error);
                            logger.Error(error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string error = String.Format("The Command {0}. Did not execute successfully. Exception {1}", strCommandToSend, ex.Message);
                errorList.Add(error);
                logger.Error(error);
            }

        }

        /// <summary>
        /// Inserts the current local time before the extension so a file name does not collide with
        /// an earlier one. The name must contain a dot: LastIndexOf returns -1 otherwise and
        /// Remove(-1) throws.
        /// </summary>
        private static string AppendDate(string filename)
        {
            int dotLocation = filename.LastIndexOf('.');
            string fileNoExt = filename.Remove(dotLocation);

            // The extension keeps its dot: "MSInfo.nfo" splits into "MSInfo" and ".nfo".
            string ext = filename.Substring(dotLocation, filename.Length - dotLocation);

            //convert date to can be used in a file name
            return fileNoExt + DateTime.Now.ToString().Replace('/', '-').Replace(':', '-').Replace(' ', '_') + ext;
        }

        /// <summary>
        /// Method executes vssadmin and sc queries.
        /// Used to collect information on shadow copies and driver status.
        /// </summary>
        /// <param name="D2DLogPath"></param>
        private static void GetMiscCommandOutput32bit(String D2DLogPath, StreamWriter D2DFile, List<string> errorList)
        {
            // Each section writes a heading and then appends the command's raw output, so the
            // summary reads as headed blocks in this order.
            D2DFile.WriteLine(" VSSADMIN LIST PROVIDERS OUTPUT:");
            D2DFile.WriteLine(" ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
            D2DFile.WriteLine();

            // The commands run through cmd /c so the shell locates vssadmin and sc on the path.
            ExecuteCommand("cmd", "/c \"vssadmin List providers\"", D2DFile, errorList);

            D2DFile.WriteLine(" VSSADMIN LIST SHADOWSTORAGE OUTPUT:");
            D2DFile.WriteLine(" ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
            D2DFile.WriteLine();

            ExecuteCommand("cmd", "/c \"vssadmin List shadowstorage\"", D2DFile, errorList);

            D2DFile.WriteLine(" VSSADMIN LIST SHADOWS OUTPUT:");
            D2DFile.WriteLine(" ~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
            D2DFile.WriteLine();

            ExecuteCommand("cmd", "/c \"vssadmin List shadows\"", D2DFile, errorList);

            D2DFile.WriteLine(" Driver status");
            D2DFile.WriteLine(" ~~~~~~~~~~~~~~~~~~~~~");
            D2DFile.WriteLine();

            //error 1060 means the driver is not installed
            //error 0060 means it is stopped
            //RUNNING or STOPPED State = 0x00000004  (RUNNING)
            ExecuteCommand("cmd", "/c \"sc query arcflashvoldrv\"", D2DFile, errorList);

            //error 1060 means the driver is not installed
            //error 0060 means it is stopped
            //RUNNING or STOPPED State = 0x00000004  (RUNNING)
            ExecuteCommand("cmd", "/c \"sc query afstorhba\"", D2DFile, errorList);

            // Output is captured even for a service that does not exist, since sc's messages are
            // written to the file like any other output.
            ExecuteCommand("cmd", "/c \"sc query CASAD2DWebSvc\"", D2DFile, errorList);

            ExecuteCommand("cmd", "/c \"sc query LogWatch\"", D2DFile, errorList);

            ExecuteCommand("cmd", "/c \"sc query WUDFRd\"", D2DFile, errorList);
        } // END OF FUNCTION  GETMiSCCommandOutput

        /// <summary>
        /// Method runs a command and captures its output.
        /// The standard output and error are written to the file, or to the log if no file is given.
        /// </summary>
        /// <param name="Command">Command to Execute.</param>
        /// <param name="File">The file writer object. It is used to put the command output in a file. It is defined in the calling function.</param>
        public static void ExecuteCommand(String Command, string Arguments, StreamWriter File, List<string> errorList)
        {
            //Execute the command
            Process process = new Process();
            // Starts a process without a shell and waits on its piped output; there is no timeout
            // here, unlike the msinfo32 run.
            String output;
            String errorString;
            process.EnableRaisingEvents = false;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.FileName = Command;

            // Without arguments, StartInfo.Arguments stays at its default and only the command
            // name is logged.
            if (Arguments == null)
            {
                logger.InfoFormat("Running the command line {0} with no arguemnts", Command);
            }
            else
            {
                // The leading space only separates the arguments; the program name is taken from
                // FileName.
                process.StartInfo.Arguments = " " + Arguments;
                logger.InfoFormat("Running the command line: {0} {1}", Command, Arguments);
            }

            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardError = true;

            try
            {
                process.Start();

                // ReadToEnd on standard output returns only when the process closes that stream,
                // which in effect waits for the command to end before standard error is read.
                output = process.StandardOutput.ReadToEnd();
                errorString = process.StandardError.ReadToEnd();

                // A null writer sends both outputs to the log instead of to a file.
                if (File == null)
                {
                    logger.Info(output);
                    logger.Info(errorString);
                }
                else
                {
                    File.Write(output);
                    File.Write(errorString);
                }
            }
            catch (Exception ex)
            {
                // Reached when, for example, Start cannot find the executable; the error is
                // recorded and the caller carries on with its next command.
                String error = String.Format("The Command {0}. Did not execute successfully {1}", Command, ex.Message);
                errorList.Add(error);
                logger.Error(error);
            }

        }  //END OF  ExecuteCommand



        /// <summary>
        /// Reads the CA Registry Keys.
        /// </summary>
        /// <param name="path">Location to write the data</param>
        private static void ReadCARegistryKeys(string Path, List<string> errorList)
        {
            // The file is opened outside any handler, so a failure to create it leaves this method
            // by exception.
            String OutputFile = Path + "\\RegistryKeys.txt";
            FileInfo FileObj = new FileInfo(OutputFile);
            StreamWriter FileWriter = FileObj.CreateText();

            FileWriter.WriteLine(" D2D REGISTRY KEYS AND VALUES:");
            FileWriter.WriteLine(" ~~~~~~~~~~~~~~~~~~~~~~~~~~~~");
            FileWriter.WriteLine();

            // A single entry is listed; each entry is dumped with one level of child keys.
            Dictionary<int, string> RegistryKeys = new Dictionary<int, string>();

            RegistryKeys.Add(0, "SOFTWARE\\CA\\CA ARCserve D2D");

            foreach (KeyValuePair<int, string> RegKeyPair in RegistryKeys)
            {
                ReadRegistryKey(RegKeyPair.Value, FileWriter, true, errorList);
            }

            FileWriter.Close();
        }  //END OF ReadCARegistryKeys


        /// <summary>
        /// This method reads the subkeys within a registry node and writes it to a file.
        /// </summary>
        /// <param name="SubKey"></param>
        /// <param name="ParentKey"></param>
        /// <param name="file"></param>
        /// <param name="Recursive"></param>
        private static void ReadRegistryKey(string Key, StreamWriter File, bool Recursive, List<string> errorList)
        {
            // Starts from HKEY_LOCAL_MACHINE; the given key path is opened relative to it.
            RegistryKey Root = Registry.LocalMachine;

            try
            {
                Root = Root.OpenSubKey(Key);
            }
            catch (Exception e)
            {
                File.WriteLine("Exception Opening Registry Key " + Key.ToString() + e.ToString());
            }


            // OpenSubKey returns null for a missing key; this is written to the file but not added
            // to the error list.
            if (Root == null)
            {
                File.WriteLine("The regsitry Key: " + Key + "is NULL.");
                return;
            }

            File.WriteLine();
            // RegistryKey.ToString gives the full key name including the hive.
            File.WriteLine("Registry Key   :::: " + Root.ToString());
            File.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");



            try
            {
                foreach (string ValueName in Root.GetValueNames())
                {
                    // A value that reads as null makes ToString throw, which jumps to the outer
                    // handler and skips the remaining values and every child key.
                    File.WriteLine("Registry value :::: " + ValueName + " ::: is: " + Root.GetValue(ValueName).ToString());
                }

                // Despite the flag's name, only one level is read: the values of each direct
                // child, not their children.
                if (Recursive)
                {

                    string[] Subkeys = Root.GetSubKeyNames();

                    if (Subkeys != null)
                    {

                        //loop through each of the children.
                        foreach (string SubKeyName in Subkeys)
                        {

                            File.WriteLine();
                            File.WriteLine();
                            File.WriteLine("Registry Key   :::: " + SubKeyName);
                            File.WriteLine("~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~");

                            try
                            {
                                // A child that cannot be opened returns null, and the next line's
                                // exception lands in the inner handler, so only that child is
                                // skipped.
                                RegistryKey ChildKey = Root.OpenSubKey(SubKeyName);

                                string[] ValueNames = ChildKey.GetValueNames();

                                if (ValueNames != null)
                                {

                                    foreach (string ValueName in ValueNames)
                                    {
                                        File.WriteLine("Registry value :::: " + ValueName + " ::: is: " + ChildKey.GetValue(ValueName).ToString());
                                    }

                                }
                            }
                            catch (Exception e2)
                            {
                                // Errors for a single child go only into the output file, not the
                                // error list.
                                File.WriteLine("EXCEPTION OPENING SUBKEY: " + SubKeyName + e2.ToString());
                            }

                        }

                    }
                }
            }
            catch (Exception e)
            {
                string error = String.Format("An exception happened during the getvalue operation of read registry key. A key may be null. Exception: {0}", e.Message);
                errorList.Add(error);
                logger.Error(error);
            }

            // Closes the opened key, or HKEY_LOCAL_MACHINE itself when opening the key threw.
            Root.Close();


        }  //End of ReadRegisteryKey  

        /// <summary>
        /// Exports the system and application log to a file.
        /// </summary>
        /// <param name="Type">System or Application</param>
        /// <param name="path">Path to save the Export file</param>
        /// <param name="filter">if true, export stops after 10,000 entries or 30 days</param>
        private static void ExportEventLog(string Type, string path, bool filter, List<string> errorList)
        {

            // Together with the cutoff date below, bounds an export to recent entries when filter
            // is true.
            const int MaxEntry = 10000;
            int nCounter = 0;
            // Computed once, so entries are compared against a fixed moment thirty days before the
            // call.
            DateTime StopAtDate = DateTime.Now.AddDays(-30);

            //Get the recent 10,000-entry or 30 days' system and application events.
            EventLog theEvent = new EventLog(Type);
            // "." denotes the local computer.
            theEvent.MachineName = ".";
            try
            {
                FileInfo FileObj = new FileInfo(path + "\\" + Type + "Export.log");
                StreamWriter FileWriter = FileObj.CreateText();

                logger.InfoFormat("ExportEventLog ::: Exporting {0} event logs.", Type);

                // Walks from the highest index down, which reads the newest entries first so the
                // limits keep the most recent ones.
                for (int i = theEvent.Entries.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        EventLogEntry aEntry = theEvent.Entries[i];

                        FileWriter.WriteLine();
                        FileWriter.WriteLine("____________________________________________________________________________________________________________");
                        FileWriter.WriteLine("____________________________________________________________________________________________________________");
                        FileWriter.WriteLine("____________________________________________________________________________________________________________");
                        FileWriter.WriteLine();

                        FileWriter.WriteLine("EventID ::: " + aEntry.EventID);
                        FileWriter.WriteLine("Event Log Type ::: " + aEntry.EntryType);
                        FileWriter.WriteLine("Event Source ::: " + aEntry.Source);
                        FileWriter.WriteLine("Time ::: " + aEntry.TimeGenerated);
                        FileWriter.WriteLine(aEntry.Message);
                        nCounter++;
                        if (filter)
                        {
                            // Checked after writing, so the entry that crosses a limit is still
                            // exported: after 10000 entries nCounter is 10000 and the loop goes
                            // on, the next entry makes it 10001 and ends the loop, and the first
                            // entry older than thirty days is also written.
                            if (nCounter > MaxEntry || aEntry.TimeGenerated < StopAtDate)
                            {
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Handled per entry, so one unreadable entry is recorded and the export
                        // continues with the next index.
                        string error = String.Format("There was an exception exporting the event log : {0}. Exception: {1}", Type, e.Message);
                        errorList.Add(error);
                        logger.Error(error);
                    }

                }

                FileWriter.Close();
            }
            catch (Exception e)
            {
                // Covers failures to create the file or to read the log's entry count.
                string error = String.Format("There was an exeption caught during creation of the export file: {0}", e.Message);
                errorList.Add(error);
                logger.Error(error);
            }
        }  // END of exportEventlog






        /// <summary>
        /// Retrives the CA D2D install directory.  If not set in the registry, the default Program Files location is used when it exists.
        /// </summary>
        /// <returns>The path wehre D2D is installed.</returns>
        private static string GetCAInstallDir(string CADir, List<string> errorList)
        {
            // Looks up the install directory first in the registry and then in a default folder on
            // the system drive; it returns the incoming CADir unchanged when both fail.
            try
            {
                RegistryKey Root = Registry.LocalMachine;

                Root = Root.OpenSubKey("SOFTWARE\\CA\\CA ARCServe D2D\\InstallPath");

                //check if it's not null.
                if (Root != null)
                {
                    // A missing "Path" value reads as null, so ToString throws and the handler
                    // below records it; CADir then stays null.
                    CADir = Root.GetValue("Path").ToString();
                    logger.InfoFormat("The CA Instllation path is {0}", CADir);
                }
                //assume CA produc is installed the C:\Program Files and set the directory to that location.
                else if (System.IO.Directory.Exists(Environment.GetEnvironmentVariable("SystemDrive") + "\\Program Files\\CA\\ARCserve D2D\\Logs"))
                {
                    CADir = Environment.GetEnvironmentVariable("SystemDrive") + "\\Program Files\\CA\\ARCserve D2D";
                }
                else
                {
                    string error = String.Format("GatherD2DLogs ::: Unable to find the CA Log directory. Exiting Method.");
                    errorList.Add(error);
                    // Logged at info level, although it is also added to the error list.
                    logger.Info(error);
                }


            }
            catch (Exception e)
            {
                string error = String.Format("GatherD2DLogs ::: Exception while setting the D2D log location via registry or environment: {0}", e.Message);
                errorList.Add(error);
                logger.Error(error);
            }

            return CADir;

        }


        /// <summary>
        /// Creates the error log and exports it to the temporary upload directory.
        /// </summary>
        private static void CreateErrorLogFile(String D2DLogPath, List<string> errorList)
        {
            // Writes every collected error followed by a timestamp line, overwriting any earlier
            // errorLog.log.
            StreamWriter ErrorFile;

            //if there are no errors return.
            if (errorList.Count == 0)
            {
                return;
            }

            try
            {
                FileInfo ErrorLogFileInfo = new FileInfo(D2DLogPath + "\\errorLog.log");
                ErrorFile = ErrorLogFileInfo.CreateText();

                foreach (String error in errorList)
                {
                    ErrorFile.WriteLine(error);
                }

                // The trailing line marks when the list was written.
                ErrorFile.WriteLine("====   " + System.DateTime.Now.ToString() + "   ====");
                ErrorFile.Close();
                logger.ErrorFormat("{0}\\errorList.log has been created. Number of lines: {1}", D2DLogPath, errorList.Count);
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Cannot create {0}\\errorList.log. Exception: {1}", D2DLogPath, e.Message);
            }

        }  //END OF CreateErrorLogFile

        /// <summary>
        /// Method checks the partition information.
        /// </summary>
        /// <param name="Outputfile"></param>
        /// <param name="TempDir"></param>
        private static void GetDiskPartitionInfo(StreamWriter Outputfile, string TempDir, List<string> errorList)
        {
            // Runs diskpart with a one-line script file, because diskpart reads commands from a
            // script given with /s.
            Outputfile.WriteLine();
            Outputfile.WriteLine("SOURCE DISK PARTITION INFORMATION");
            Outputfile.WriteLine("=================================");


            // creation of a text file for the dispart calculation.
            // ===================================================================================
            String partitionTeamFilePath = TempDir + "\\Diskpartteamfile.txt";

            try
            {
                FileInfo partitionFileInfo = new FileInfo(partitionTeamFilePath);
                StreamWriter partitionFileWriter = partitionFileInfo.CreateText();
                // The script holds only "list disk", so diskpart lists disks and changes nothing.
                partitionFileWriter.WriteLine("list disk");
                partitionFileWriter.Close();
            }
            catch (Exception e)
            {
                string error = String.Format("Unable to create diskparttemp file in path {0}\nException: {1}", partitionTeamFilePath, e.ToString());
                logger.Error(error);
                errorList.Add(error);
                return;
            }

            // The inner quotes keep a script path with spaces as one argument to diskpart inside
            // the cmd /c string.
            ExecuteCommand("cmd", "/c \"diskpart /s \"" + partitionTeamFilePath + "\"\"", Outputfile, errorList);
            // ===================================================================================

            try
            {
                // Here File is System.IO.File, since this method has no parameter by that name.
                File.Delete(partitionTeamFilePath);
            }
            catch (Exception e)
            {
                string error = String.Format("Unable to cleanup diskparttempfile. Exception: {0}", e.ToString());
                logger.ErrorFormat(error);
                errorList.Add(error);
            }
        }  //END OF Get GetDiskPartitionInfo


        /// <summary>
        /// Gets the process information for the computer
        /// The information is written to a file called ProcessInfo.txt.
        /// </summary>
        /// <param name="TempDir"></param>
        private static void GetProcessData(String TempDir, List<string> errorList)
        {
            // Writes a short and a detailed process listing from PowerShell into ProcessInfo.txt.
            StreamWriter Outputfile;

            try
            {
                // The file is created separately from the summary file, so process data survives
                // even if the summary fails later.
                FileInfo PartitionFileInfo = new FileInfo(TempDir + "\\ProcessInfo.txt");
                Outputfile = PartitionFileInfo.CreateText();
            }
            catch (Exception e)
            {
                String error = String.Format("Exception creating process informaiton output file: {0}", e.ToString());
                logger.ErrorFormat(error);
                errorList.Add(error);
                // No listing is attempted when the file cannot be created.
                return;
            }


            Outputfile.WriteLine("PROCESS AND MEMORY INFORMATION");
            Outputfile.WriteLine();

            Outputfile.WriteLine("PROCESS LIST");
            Outputfile.WriteLine("============");
            // Get-Process gives one line per process; the next command repeats it with format-list
            // * to show every property.
            ExecuteCommand("powershell.exe", "-c \"get-process\"", Outputfile, errorList);

            Outputfile.WriteLine("DETAILED PROCESS LIST");
            Outputfile.WriteLine("=====================");
            ExecuteCommand("powershell.exe", "-c \"get-process | format-list *\"", Outputfile, errorList);

            Outputfile.Close();
        }

    }  //END OF GatherD2DLogs
}  //END of dradaria.agent.framework.xmpp
