/*
 * Persists task records to four XML files in a persistence folder beside the application base
 * directory: generic management tasks, automation manager tasks, backup manager tasks and Windows
 * scheduled tasks. Each file has one root element that holds one child element per record. Each
 * record holds the common elements written by AddCommonNodes plus elements specific to its kind.
 * Every add, delete and read first checks that the process is deployed as an agent and otherwise
 * does nothing, and each of these runs under that file's own lock on the shared singleton. Most
 * failures are logged and turned into false, an empty list or a silent return instead of being
 * thrown.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Permissions;

namespace dradaria.agent.framework.util {
    public class ManagementTaskMaintenanceConfig {
        /// <summary>
        /// The constructor is private, so this is the only instance, and all callers share the same
        /// four lock objects; that sharing is what makes the per-file locking hold across the app
        /// domain.
        /// </summary>
        public static readonly ManagementTaskMaintenanceConfig Instance = new ManagementTaskMaintenanceConfig();

        /// <summary>
        /// Fields shared by every record kind: AddCommonNodes writes them and ProcessNodeForString
        /// reads them back by element name. A subclass instance passed to AddRecord is stored with
        /// only these fields.
        /// </summary>
        [Serializable()]
        public class ProcessStatusInfo { 
            public int Timeout { 
                get { return timeout; } 
                set { timeout = value; } 
            }
            public string UserName {
                get { return userName; }
                set { userName = value; }
            }
            public int RemoteExecutionID { 
                get { return remoteexecutionid; } 
                set { remoteexecutionid = value; }
            }
            /// <summary>
            /// Raw tick count: it is written as a decimal long and parsed back with Int64.Parse,
            /// and this class never converts it to or from a DateTime.
            /// </summary>
            public long StartTime { 
                get { return startTimeInTicks; } 
                set { startTimeInTicks = value; }
            }
            public int ProcessID { 
                get { return processid; } 
                set { processid = value; } 
            }
            public string DeviceURI { 
                get { return deviceUri; } 
                set { deviceUri = value; }
            }
            public int ExitCode {
                get { return exitCode; }
                set { exitCode = value; }
            }
            private int remoteexecutionid;
            private int processid;
            private string deviceUri;
            private string userName;
            private int timeout;
            private int exitCode;
            private long startTimeInTicks;
        }

        /// <summary>
        /// Record kind for the Windows scheduled task file. All three strings must be non-null when
        /// passed to AddWindowsScheduledTaskRecord, because that method calls ToString on each of
        /// them.
        /// </summary>
        [Serializable()]
        public class WindowsScheduledTaskStatusInfo : ProcessStatusInfo
        {
            public string ErrorFileNameNotFormatted
            {
                get { return m_errorFileNameNotFormatted; }
                set { m_errorFileNameNotFormatted = value; }
            }

            public string OutputFileNameNotFormatted
            {
                get { return m_outputFileNameNotFormatted; }
                set { m_outputFileNameNotFormatted = value; }
            }

            public String WindowsScheduledTaskName {
                get { return m_windowsScheduledTaskName; }
                set { m_windowsScheduledTaskName = value; }
            }
            private String m_windowsScheduledTaskName;
            private String m_outputFileNameNotFormatted;
            private String m_errorFileNameNotFormatted;
        }

        /// <summary>
        /// Record kind for the backup manager task file. A null limit size is written as an empty
        /// element, so after a round trip through the file it comes back as an empty string, not
        /// null.
        /// </summary>
        [Serializable()]
        public class BackupManagerTaskStatusInfo : ProcessStatusInfo
        {
            public string JobMonitorID
            {
                get { return m_backupManagerTaskID; }
                set { m_backupManagerTaskID = value; }
            }
            public String ResultsOutputLimitSize
            {
                get { return m_resultsOutputLimitSize; }
                set { m_resultsOutputLimitSize = value; }
            }
            public String ResultsOutputFileUncompressedLimitSize
            {
                get { return m_resultsOutputFileUncompressedLimitSize; }
                set { m_resultsOutputFileUncompressedLimitSize = value; }
            }
            private string m_backupManagerTaskID;
            private String m_resultsOutputLimitSize;
            private String m_resultsOutputFileUncompressedLimitSize;
        }

        /// <summary>
        /// Record kind for the automation manager task file. On read,
        /// AutomationManagerTaskInstanceID is set only when the record contains an element of that
        /// name.
        /// </summary>
        [Serializable()]
        public class AutomationManagerTaskStatusInfo : ProcessStatusInfo
        {
            public String ProvidedCredsFailed
            {
                get { return providedCredsFailed; }
                set { providedCredsFailed = value; }
            }

            public String ResultsOutputLimitSize
            {
                get { return resultsOutputLimitSize; }
                set { resultsOutputLimitSize = value; }
            }

            public String ResultsOutputFileUncompressedLimitSize
            {
                get { return resultsOutputFileUncompressedLimitSize; }
                set { resultsOutputFileUncompressedLimitSize = value; }
            }

            public string AutomationManagerTaskID { 
                get { return automationManagerTaskID; } 
                set { automationManagerTaskID = value; }
            }

            public string AutomationManagerTaskInstanceID {
                get { return automationManagerTaskInstanceID; }
                set { automationManagerTaskInstanceID = value; }
            }

           

            private String automationManagerTaskID;
            private String automationManagerTaskInstanceID;
            private String resultsOutputFileUncompressedLimitSize;
            private String resultsOutputLimitSize;
            private String providedCredsFailed;
        }

        ManagementTaskMaintenanceConfig() { }
        
        /// <summary>
        /// One lock per file, each guarding the load, change and save of that file, so two threads
        /// cannot interleave and lose each other's record. Work on different files does not block.
        /// These locks only cover threads of this process.
        /// </summary>
        private Object lockManagementRecord = new Object();
        private Object lockAutomationRecord = new Object();
        private Object lockBackupManagerRecord = new Object();
        private Object lockWindowsScheduledRecord = new Object();

        /// <summary>
        /// Each path joins the base directory with a parent-relative persistence folder; the ".."
        /// segment stays in the string and is resolved by the file system when the file is opened.
        /// </summary>
        private string managementTaskFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\persistence\\ManagementTaskMaintenanceConfig.xml");
        private string automationManagerTaskFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\persistence\\AutomationManagerTasksMaintConfig.xml");
        private string backupManagerTaskFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\persistence\\BackupManagerTasksMaintConfig.xml");
        private string windowsScheduledTaskFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\persistence\\WindowsScheduledTasksMaintConfig.xml");


        /// <summary>
        /// Reads the deploy type on every call instead of caching it, so a change to
        /// ApplianceConfig takes effect on the next add, delete or read.
        /// </summary>
        private bool IsAgent()
        {
            return ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.agent;
        }

        /// <summary>
        /// Creates three of the four files; the Windows scheduled task file is not made here and
        /// first appears on a successful AddWindowsScheduledTaskRecord call. This method does not
        /// check IsAgent and takes none of the record locks.
        /// </summary>
        public void CreateInitialFile(AgentLog logger)
        {
            CreateFileLocal(managementTaskFilename, "ManagementTasks", logger);
            CreateFileLocal(automationManagerTaskFilename, "AutomationManagerTasks", logger);
            CreateFileLocal(backupManagerTaskFilename, "BackupManagerTasks", logger);
        }

        /// <summary>
        /// Does nothing when the file already exists, so an existing file's records and permissions
        /// are kept. A SecurityException or PlatformNotSupportedException (no file access rules, as
        /// on Mono) from SetRule is logged here; any other exception from it reaches the caller.
        /// </summary>
        private void CreateFileLocal(string IN_fileName, string rootElementName, AgentLog logger)
        {
            if (!File.Exists(IN_fileName))
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    // The declaration node is created but never appended, so the root element is
                    // the document's first child; the other methods reach the root through
                    // FirstChild.
                    doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                    XmlNode root = doc.CreateNode(XmlNodeType.Element, rootElementName, null);
                    doc.AppendChild(root);

                    doc.Save(IN_fileName);
                }
                catch (Exception ex)
                {
                    logger.Error("ManagementTaskMaintenanceConfig: create file failed", ex);
                    return;
                }
                // This runs only when the save above succeeded, so
                // GetAccessControl has a file to read.
                try
                {
                    SetRule(IN_fileName, "Everyone", FileSystemRights.Read,
                                          AccessControlType.Allow);
                }
                catch (Exception se) when (se is SecurityException || se is PlatformNotSupportedException)
                {
                    logger.Error("ManagementTaskMaintenanceConfig: FileIOPermission failed", se);
                }
            }
        }

        
        /// <summary>
        /// Removes the first management record with this ID. The bool from Delete is dropped, so
        /// callers cannot tell a removal from a miss, a non-agent deploy or a failure.
        /// </summary>
        public void DeleteRecord(int remoteexecutionid, AgentLog logger)
        {
            String name = "ManagementTasks/ManagementTaskInfo/RemoteExecutionID";
            Delete(lockManagementRecord, managementTaskFilename, name, remoteexecutionid, logger);
        }

        /// <summary>
        /// Returns true only when a backup manager record with this ID was found and the file was
        /// saved without it.
        /// </summary>
        public bool DeleteBackupManagerTaskRecord(int remoteexecutionid, AgentLog logger)
        {
            String name = "BackupManagerTasks/BackupManagerTaskInfo/RemoteExecutionID";
           return Delete(lockBackupManagerRecord, backupManagerTaskFilename, name, remoteexecutionid, logger);
        }

        /// <summary>
        /// Same as DeleteBackupManagerTaskRecord for the Windows scheduled task file and lock. A
        /// missing file also gives false, since Load then throws and Delete catches it.
        /// </summary>
        public bool DeleteWindowsScheduledTaskRecord(int remoteexecutionid, AgentLog logger)
        {
            String name = "WindowsScheduledTasks/WindowsScheduledTaskInfo/RemoteExecutionID";
            return Delete(lockWindowsScheduledRecord, windowsScheduledTaskFilename, name, remoteexecutionid, logger);
        }

        /// <summary>
        /// As in DeleteRecord, the result of Delete is dropped here.
        /// </summary>
        public void DeleteAutomationManagerTaskRecord(int remoteexecutionid, AgentLog logger)
        {
            String name = "AutomationManagerTasks/AutomationManagerTaskInfo/RemoteExecutionID";
            Delete(lockAutomationRecord, automationManagerTaskFilename, name, remoteexecutionid, logger);
        }

        /// <summary>
        /// Under the given lock, loads the whole file and finds the first RemoteExecutionID element
        /// under the named path whose text equals the ID. It removes that element's parent record
        /// from the root and saves the file again. Returns true only after that save. A non-agent
        /// deploy, no match, or any exception (missing file, bad XML, failed save) gives false;
        /// exceptions are logged only when error logging is on.
        /// </summary>
        private bool Delete(object lockObject, string fileName, string name, int remoteexecutionid, AgentLog logger)
        {
            if (! IsAgent())
            {
                // maintenance task persistence is a feature for agents only
                return false;
            }

            lock (lockObject)
            {
                try
                {
                    // With the name from DeleteRecord the expression becomes
                    // //ManagementTasks/ManagementTaskInfo/RemoteExecutionID. It selects the ID
                    // element of every management record, and the parent of a match is the whole
                    // record.
                    string xpathName = "//" + name;
                    XmlDocument doc = new XmlDocument();
                    doc.Load(fileName);
                    XmlNodeList nodeList = doc.SelectNodes(xpathName);
                    XmlNode parentNode = null;
                    if (nodeList.Count != 0)
                    {
                        foreach (XmlNode node in nodeList)
                        {
                            // Plain string comparison with no parsing: for ID 42, a record whose
                            // text is "42" matches, but " 42" or "042" does not.
                            if (node.InnerText.Equals(remoteexecutionid.ToString()))
                            {
                                parentNode = node.ParentNode;
                                // Only the first match is taken. If AddRecord stored the same ID
                                // twice, one call removes one record and a second call is needed
                                // for the other.
                                break;
                            }
                        }
                    }
                    if (parentNode != null)
                    {
                        logger.WarnFormat("ManagementTaskMaintenanceConfig: about to remove management task persistence record for task {0}", remoteexecutionid);
                        // RemoveChild is called on the document's first child, so it works only
                        // when that node is the root and the record is its direct child, which is
                        // how the add methods lay records out. Otherwise it throws and the call
                        // returns false.
                        doc.FirstChild.RemoveChild(parentNode);
                        doc.Save(fileName);
                        logger.WarnFormat("ManagementTaskMaintenanceConfig: management task persistence record for task {0} removed", remoteexecutionid);
                        return true;
                    }
                    else
                    {
                        logger.WarnFormat("ManagementTaskMaintenanceConfig: unable to find management task persistence record for task [{0}] - nothing to remove", remoteexecutionid);
                        return false;
                    }
                }
                catch (Exception e) 
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat(" *** Failed to delete record. Error: {0}", e.Message);
                    }
                }
                // Reached only after a caught exception, since both branches above return.
                return false;
            }
            
        }

        /// <summary>
        /// Scans the whole management file through GetRecords. It checks only that file, not the
        /// automation, backup or Windows scheduled files. Returns false for a non-agent deploy or
        /// an unreadable file, because GetRecords then yields an empty list.
        /// </summary>
        public bool RecordExists(int IN_remoteExecutionID, AgentLog IN_logger)
        {
            ArrayList list = GetRecords(IN_logger);
            foreach (ProcessStatusInfo info in list)
            {
                if (info.RemoteExecutionID == IN_remoteExecutionID)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends one management record holding only the common fields, even when info is a
        /// subclass. No duplicate check is made; callers that need one can call RecordExists first.
        /// Every failure is logged and swallowed, so the caller gets no signal.
        /// </summary>
        public void AddRecord(ProcessStatusInfo info, AgentLog logger)
        {
            if (! IsAgent())
            {
                // maintenance task persistence is a feature for agents only
                return;
            }

            lock (lockManagementRecord)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    XmlNode root = null;
                    Boolean fileNotExists = false;

                    // The existence check runs inside the lock, so two concurrent calls of this
                    // method cannot both decide to build a new file.
                    if (System.IO.File.Exists(managementTaskFilename))
                    {
                        doc.Load(managementTaskFilename);
                        // An existing file's root is taken to be its first child, the layout every
                        // writer in this class produces.
                        root = doc.FirstChild;
                    }
                    else
                    {
                        // Remembered so the read rule is applied only to a file this call created;
                        // an existing file keeps whatever permissions it already has.
                        fileNotExists = true;
                        doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                        root = doc.CreateNode(XmlNodeType.Element, "ManagementTasks", null);
                        doc.AppendChild(root);
                    }

                    XmlNode taskInfo = doc.CreateNode(XmlNodeType.Element, "ManagementTaskInfo", null);
                    // The new record goes after any existing ones, so GetRecords returns records
                    // in the order they were added.
                    root.AppendChild(taskInfo);

                    // AddCommonNodes logs and swallows its own errors, so a record holding only
                    // some of its elements can still be saved below.
                    AddCommonNodes(doc, taskInfo, info, logger);
                    logger.Warn("ManagementTaskMaintenanceConfig: ready to save management task persistence record");
                    doc.Save(managementTaskFilename);
                    logger.Warn("ManagementTaskMaintenanceConfig: management task persistence record saved");
                    
                    
                    try
                    {
                        if (fileNotExists)
                        {
                            SetRule(managementTaskFilename, "Everyone", FileSystemRights.Read,
                                          AccessControlType.Allow);
                        }
                    }
                    catch (Exception se) when (se is SecurityException || se is PlatformNotSupportedException)
                    {
                        logger.Error("ManagementTaskMaintenanceConfig:AddRecords FileIOPermission failed", se);
                    }
                }
                catch (Exception e)
                {
                    // Covers load, build and save failures. It also catches any exception from
                    // SetRule other than the two filtered above.
                    logger.Error("ManagementTaskMaintenanceConfig:AddRecords failed", e);
                }
            }
        }


        /// <summary>
        /// Appends the common elements in a fixed order: RemoteExecutionID, ProcessID, ExitCode,
        /// UserName, DeviceURI, Timeout, StartTime. Numbers are written with ToString and read back
        /// with Int32.Parse or Int64.Parse in ProcessNodeForString, so the two formats must agree.
        /// Reading matches by name, so the order does not matter on read.
        /// </summary>
        private void AddCommonNodes(XmlDocument doc, XmlNode root, ProcessStatusInfo info, AgentLog logger) { 
            try { 
                XmlElement remoteExecutionIDElt = doc.CreateElement("RemoteExecutionID");
                remoteExecutionIDElt.InnerText = info.RemoteExecutionID.ToString();
                root.AppendChild(remoteExecutionIDElt);

                XmlElement processIDElt = doc.CreateElement("ProcessID");
                processIDElt.InnerText = info.ProcessID.ToString();
                root.AppendChild(processIDElt);

                XmlElement exitCodeElt = doc.CreateElement("ExitCode");
                exitCodeElt.InnerText = info.ExitCode.ToString();
                root.AppendChild(exitCodeElt);

                XmlElement userNameElt = doc.CreateElement("UserName");
                userNameElt.InnerText = info.UserName;
                root.AppendChild(userNameElt);

                XmlElement deviceURIElt = doc.CreateElement("DeviceURI");
                deviceURIElt.InnerText = info.DeviceURI;
                root.AppendChild(deviceURIElt);

                XmlElement timeoutElt = doc.CreateElement("Timeout");
                timeoutElt.InnerText = info.Timeout.ToString();
                root.AppendChild(timeoutElt);

                XmlElement startTimeElt = doc.CreateElement("StartTime");
                startTimeElt.InnerText = info.StartTime.ToString();
                root.AppendChild(startTimeElt);
            } catch (Exception e) { 
                logger.ErrorFormat(" *** ERROR: Failed to add common nodes: {0}", e.Message);
            }
        }

        /// <summary>
        /// Appends one backup manager record: the common fields, then JobMonitorID and the two
        /// limit sizes. Returns true once the file is saved, and false for a non-agent deploy or
        /// any exception. Because the save comes last, a failure before it leaves the file
        /// unchanged.
        /// </summary>
        public bool AddBackupManagerTaskRecord(BackupManagerTaskStatusInfo info, AgentLog logger)
        {
            if (!IsAgent())
            {
                // maintenance task persistence is a feature for agents only
                return false;
            }
            
            lock (lockBackupManagerRecord)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    XmlNode root = null;
                    Boolean fileNotExists = false;

                    if (System.IO.File.Exists(backupManagerTaskFilename))
                    {
                        doc.Load(backupManagerTaskFilename);
                        root = doc.FirstChild;
                    }
                    else
                    {
                        fileNotExists = true;
                        doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                        root = doc.CreateNode(XmlNodeType.Element, "BackupManagerTasks", null);
                        doc.AppendChild(root);
                    }

                    XmlNode taskInfo = doc.CreateNode(XmlNodeType.Element, "BackupManagerTaskInfo", null);
                    root.AppendChild(taskInfo);

                    AddCommonNodes(doc, taskInfo, info, logger);

                    XmlElement taskID = doc.CreateElement("JobMonitorID");
                    // A null JobMonitorID throws here, before the save, so the call returns false
                    // and the file is unchanged.
                    taskID.InnerText = info.JobMonitorID.ToString();
                    taskInfo.AppendChild(taskID);

                    XmlElement resultsOutputFileUncompressedLimitSize = doc.CreateElement("ResultsOutputFileUncompressedLimitSize");
                    // A null limit is written as an empty element, and GetBackupManagerTaskRecords
                    // then reads back an empty string.
                    if (info.ResultsOutputFileUncompressedLimitSize != null)
                    {
                        resultsOutputFileUncompressedLimitSize.InnerText = info.ResultsOutputFileUncompressedLimitSize.ToString();
                    }
                    else
                    {
                        resultsOutputFileUncompressedLimitSize.InnerText = String.Empty;
                    }
                    taskInfo.AppendChild(resultsOutputFileUncompressedLimitSize);

                    XmlElement resultsOutputLimitSize = doc.CreateElement("ResultsOutputLimitSize");
                    if (info.ResultsOutputLimitSize != null)
                    {
                        resultsOutputLimitSize.InnerText = info.ResultsOutputLimitSize.ToString();
                    }
                    else
                    {
                        resultsOutputLimitSize.InnerText = String.Empty;
                    }
                    taskInfo.AppendChild(resultsOutputLimitSize);

                    doc.Save(backupManagerTaskFilename);

                    // At this point the record is already on disk. Only a SecurityException or
                    // PlatformNotSupportedException is caught here; any other exception from SetRule
                    // reaches the outer catch and makes the method return false even though the
                    // save succeeded.
                    try
                    {
                        if (fileNotExists)
                        {
                            SetRule(backupManagerTaskFilename, "Everyone", FileSystemRights.Read,
                                          AccessControlType.Allow);
                        }
                    }
                    catch (Exception se) when (se is SecurityException || se is PlatformNotSupportedException)
                    {
                        logger.Error("AddBackupManagerTaskRecord: AddAutomationManagerTaskRecord FileIOPermission failed", se);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    logger.Error("AddBackupManagerTaskRecord: AddAutomationManagerTaskRecord failed", e);
                }
                return false;
            }   
        }

        /// <summary>
        /// Appends one Windows scheduled task record: the common fields, then the task name and the
        /// output and error file names. CreateInitialFile does not make this file, so the first
        /// successful call here creates it and applies the read rule. Returns true once saved.
        /// </summary>
        public bool AddWindowsScheduledTaskRecord(WindowsScheduledTaskStatusInfo info, AgentLog logger)
        {

            if (!IsAgent())
            {
                // maintenance task persistence is a feature for agents only
                return false;
            }

            lock (lockWindowsScheduledRecord)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    XmlNode root = null;
                    Boolean fileNotExists = false;

                    if (System.IO.File.Exists(windowsScheduledTaskFilename))
                    {
                        doc.Load(windowsScheduledTaskFilename);
                        root = doc.FirstChild;
                    }
                    else
                    {
                        fileNotExists = true;
                        doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                        root = doc.CreateNode(XmlNodeType.Element, "WindowsScheduledTasks", null);
                        doc.AppendChild(root);
                    }

                    XmlNode taskInfo = doc.CreateNode(XmlNodeType.Element, "WindowsScheduledTaskInfo", null);
                    root.AppendChild(taskInfo);

                    AddCommonNodes(doc, taskInfo, info, logger);

                    XmlElement scheduledTaskName = doc.CreateElement("WindowsScheduledTaskName");
                    // If any of the three strings is null, a NullReferenceException is thrown
                    // before the save, so the call returns false and the file stays as it was.
                    scheduledTaskName.InnerText = info.WindowsScheduledTaskName.ToString();
                    taskInfo.AppendChild(scheduledTaskName);

                    XmlElement outputFileName = doc.CreateElement("OutputFileNameNotFormatted");
                    outputFileName.InnerText = info.OutputFileNameNotFormatted.ToString();
                    taskInfo.AppendChild(outputFileName);

                    XmlElement errorFileName = doc.CreateElement("ErrorFileNameNotFormatted");
                    errorFileName.InnerText = info.ErrorFileNameNotFormatted.ToString();
                    taskInfo.AppendChild(errorFileName);

                    doc.Save(windowsScheduledTaskFilename);

                    
                    try
                    {
                        if (fileNotExists)
                        {
                            SetRule(windowsScheduledTaskFilename, "Everyone", FileSystemRights.Read,
                                          AccessControlType.Allow);
                        }
                    }
                    catch (Exception se) when (se is SecurityException || se is PlatformNotSupportedException)
                    {
                        // The logger may be null here; the error is then dropped without a
                        // message.
                        if (logger != null && logger.IsErrorEnabled)
                        {
                            logger.ErrorFormat(" *** ERROR *** AddWindowsScheduledTaskRecord:  FileIOPermission failed: {0}", se.Message);
                        }
                    }

                    return true;
                }
                catch (Exception e)
                {
                    if (logger != null && logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat(" *** ERROR *** Faild to add windows scheduled task record. Error: {0} ", e.Message);
                    }
                }
                return false;
            }


        }

        /// <summary>
        /// Appends one automation manager record with the common fields, its task ID, both limit
        /// sizes and ProvidedCredsFailed. It returns nothing, so a non-agent deploy, a null field
        /// or a failed save shows only in the log.
        /// </summary>
        public void AddAutomationManagerTaskRecord(AutomationManagerTaskStatusInfo info, AgentLog logger)
        {
            if (!IsAgent())
            {
                // maintenance task persistence is a feature for agents only
                return;
            }

            lock (lockAutomationRecord)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    XmlNode root = null;
                    Boolean fileNotExists = false;

                    if (System.IO.File.Exists(automationManagerTaskFilename))
                    {
                        doc.Load(automationManagerTaskFilename);
                        root = doc.FirstChild;
                    }
                    else
                    {
                        fileNotExists = true;
                        doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
                        root = doc.CreateNode(XmlNodeType.Element, "AutomationManagerTasks", null);
                        doc.AppendChild(root);
                    }

                    XmlNode taskInfo = doc.CreateNode(XmlNodeType.Element, "AutomationManagerTaskInfo", null);
                    root.AppendChild(taskInfo);

                    AddCommonNodes(doc, taskInfo, info, logger);

                    XmlElement automationManagerTaskID = doc.CreateElement("AutomationManagerTaskID");
                    // Unlike the backup method, a null here (task ID, either limit size or
                    // ProvidedCredsFailed) throws before the save, so the whole record is dropped
                    // instead of being written with empty elements.
                    automationManagerTaskID.InnerText = info.AutomationManagerTaskID.ToString();
                    taskInfo.AppendChild(automationManagerTaskID);

                    XmlElement resultsOutputFileUncompressedLimitSize = doc.CreateElement("ResultsOutputFileUncompressedLimitSize");
                    resultsOutputFileUncompressedLimitSize.InnerText = info.ResultsOutputFileUncompressedLimitSize.ToString();
                    taskInfo.AppendChild(resultsOutputFileUncompressedLimitSize);

                    XmlElement resultsOutputLimitSize = doc.CreateElement("ResultsOutputLimitSize");
                    resultsOutputLimitSize.InnerText = info.ResultsOutputLimitSize.ToString();
                    taskInfo.AppendChild(resultsOutputLimitSize);

                    XmlElement providedCredsFailed = doc.CreateElement("ProvidedCredsFailed");
                    providedCredsFailed.InnerText = info.ProvidedCredsFailed.ToString();
                    taskInfo.AppendChild(providedCredsFailed);

                    AddCommonNodes(doc, taskInfo, info, logger);

                    doc.Save(automationManagerTaskFilename);

                    try
                    {
                        if (fileNotExists)
                        {
                            SetRule(automationManagerTaskFilename, "Everyone", FileSystemRights.Read,
                                          AccessControlType.Allow);
                        }
                    }
                    catch (Exception se) when (se is SecurityException || se is PlatformNotSupportedException)
                    {
                        logger.Error("AutomationManagerTaskMaintenanceConfig: AddAutomationManagerTaskRecord FileIOPermission failed", se);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("AutomationManagerTaskMaintenanceConfig: AddAutomationManagerTaskRecord failed", e);
                }
            }

        }

        
        /// <summary>
        /// Adds the rule to whatever the file's access list already grants the account, then writes
        /// the list back.
        /// </summary>
        private void AddRule(string filePath, string account, FileSystemRights rights, AccessControlType controlType)
        {
            FileSecurity security = System.IO.File.GetAccessControl(filePath);
            security.AddAccessRule(new FileSystemAccessRule(account, rights, controlType));
            System.IO.File.SetAccessControl(filePath, security);
        }
        /// <summary>
        /// ResetAccessRule replaces the account's existing access rules with the given one instead
        /// of adding to them, then the list is written back. The file must already exist, which is
        /// why every caller runs this only after a successful save.
        /// </summary>
        private void SetRule(string filePath, string account, FileSystemRights rights, AccessControlType controlType)
        {
            FileSecurity security = System.IO.File.GetAccessControl(filePath);
            security.ResetAccessRule(new FileSystemAccessRule(account, rights, controlType));
            System.IO.File.SetAccessControl(filePath, security);
        }

        /// <summary>
        /// Loads the management file and turns each child of its root into a ProcessStatusInfo.
        /// Returns an empty list for a non-agent deploy, a missing file or a file that cannot be
        /// loaded. A bad value in one element only leaves that field at its default.
        /// </summary>
        public ArrayList GetRecords(AgentLog logger)
        {
            ArrayList records = new ArrayList();

            if (! IsAgent())
            {
                // maintenance task persistence is a feature for agents only
                return records;
            }

            // This check is outside the lock. If the file is removed between the check and the
            // load, Load throws and the catch below returns the empty list.
            if (!File.Exists(managementTaskFilename))
            {
                return records;
            }

            lock (lockManagementRecord)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(managementTaskFilename);
                    // Every child of the root becomes a record whatever its name. Elements that
                    // ProcessNodeForString does not know are skipped.
                    XmlNodeList nodeList = doc.FirstChild.ChildNodes;
                    if (nodeList.Count != 0)
                    {
                        foreach (XmlNode node in nodeList)
                        {
                            ProcessStatusInfo info = new ProcessStatusInfo();
                            // get node for a task
                            XmlNodeList taskNodeList = node.ChildNodes;
                            foreach (XmlNode childNode in taskNodeList)
                            {
                                ProcessNodeForString(info, childNode, logger);
                            }

                            records.Add(info);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("ManagementTaskMaintenanceConfig:GetRecords failed", ex);
                }
                return records;
            }
        }

        /// <summary>
        /// Sets one common field from one child element, matched by exact, case-sensitive name.
        /// Unknown names are ignored, which lets the typed readers call it on every child and then
        /// look for their own names.
        /// </summary>
        private void ProcessNodeForString(ProcessStatusInfo info, System.Xml.XmlNode cn, AgentLog logger)
        {
            try { 
                if (cn.Name.Equals("RemoteExecutionID"))
                {
                    // Int32.Parse accepts text like "42" or " -7 " but throws on "" or "4.2"; the
                    // catch below then leaves RemoteExecutionID at 0.
                    info.RemoteExecutionID = Int32.Parse(cn.InnerText);
                }
                else if (cn.Name.Equals("ProcessID"))
                {
                    info.ProcessID = Int32.Parse(cn.InnerText);
                }
                else if (cn.Name.Equals("StartTime"))
                {
                    info.StartTime = Int64.Parse(cn.InnerText);
                }
                else if (cn.Name.Equals("DeviceURI"))
                {
                    info.DeviceURI = cn.InnerText;
                }
                else if (cn.Name.Equals("Timeout"))
                {
                    info.Timeout = Int32.Parse(cn.InnerText);
                }
                else if (cn.Name.Equals("UserName"))
                {
                    info.UserName = cn.InnerText;
                }
                else if (cn.Name.Equals("ExitCode"))
                {
                    info.ExitCode = Int32.Parse(cn.InnerText);
                }
            } catch (Exception e) { 
                // Each child is handled in its own call, so an unparsable element costs only its
                // own field and the rest of the record is still filled in.
                logger.ErrorFormat(" *** ERROR: Failed to process node for string: {0}", e.Message);
            }
        }

        /// <summary>
        /// Same steps as GetRecords, on the automation file and lock, building
        /// AutomationManagerTaskStatusInfo objects. Each child goes first to ProcessNodeForString
        /// for the common fields, then is checked against the five automation names.
        /// </summary>
        public ArrayList GetAutomationManagerTaskRecords(AgentLog logger)
        {
            ArrayList records = new ArrayList();

            if (! IsAgent())
            {
                // maintenance task persistence is a feature for agents only
                return records;
            }

            if (!File.Exists(automationManagerTaskFilename))
            {
                return records;
            }

            lock (lockAutomationRecord)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(automationManagerTaskFilename);
                    XmlNodeList nodeList = doc.FirstChild.ChildNodes;
                    if (nodeList.Count != 0)
                    {
                        foreach (XmlNode node in nodeList)
                        {
                            AutomationManagerTaskStatusInfo info = new AutomationManagerTaskStatusInfo();
                            // get node for a task
                            XmlNodeList taskNodeList = node.ChildNodes;
                            foreach (XmlNode childNode in taskNodeList)
                            {
                                ProcessNodeForString(info, childNode, logger);
                                if (childNode.Name.Equals("AutomationManagerTaskID"))
                                {
                                    info.AutomationManagerTaskID = childNode.InnerText;
                                }
                                if (childNode.Name.Equals("AutomationManagerTaskInstanceID"))
                                {
                                    // Set only when the record contains this element; otherwise
                                    // the property stays null.
                                    info.AutomationManagerTaskInstanceID = childNode.InnerText;
                                }
                                if (childNode.Name.Equals("ResultsOutputFileUncompressedLimitSize"))
                                {
                                    // Kept as raw text with no parsing, so an empty element yields
                                    // an empty string.
                                    info.ResultsOutputFileUncompressedLimitSize = childNode.InnerText;
                                }
                                if (childNode.Name.Equals("ResultsOutputLimitSize"))
                                {
                                    info.ResultsOutputLimitSize = childNode.InnerText;
                                }
                                if (childNode.Name.Equals("ProvidedCredsFailed"))
                                {
                                    info.ProvidedCredsFailed = childNode.InnerText;
                                }
                            }

                            records.Add(info);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("ManagementTaskMaintenanceConfig:GetRecords failed", ex);
                }
                return records;
            
            }
        }

        /// <summary>
        /// Reads the Windows scheduled task file into WindowsScheduledTaskStatusInfo objects in the
        /// same way. Failures are logged at error level, and only when a logger is given.
        /// </summary>
        public ArrayList GetWindowsTaskSchedulerTaskRecords(AgentLog logger)
        {
            ArrayList records = new ArrayList();

            if (! IsAgent())
            {
                // maintenance task persistence is a feature for agents only
                return records;
            }

            if (!File.Exists(windowsScheduledTaskFilename))
            {
                return records;
            }

            lock (lockWindowsScheduledRecord)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(windowsScheduledTaskFilename);
                    XmlNodeList nodeList = doc.FirstChild.ChildNodes;
                    if (nodeList.Count != 0)
                    {
                        foreach (XmlNode node in nodeList)
                        {
                            WindowsScheduledTaskStatusInfo info = new WindowsScheduledTaskStatusInfo();
                            // get node for a task
                            XmlNodeList taskNodeList = node.ChildNodes;
                            foreach (XmlNode childNode in taskNodeList)
                            {
                                ProcessNodeForString(info, childNode, logger);
                                if (childNode.Name.Equals("WindowsScheduledTaskName"))
                                {
                                    info.WindowsScheduledTaskName = childNode.InnerText;
                                }
                                if (childNode.Name.Equals("OutputFileNameNotFormatted"))
                                {
                                    info.OutputFileNameNotFormatted = childNode.InnerText;
                                }
                                if (childNode.Name.Equals("ErrorFileNameNotFormatted"))
                                {
                                    info.ErrorFileNameNotFormatted = childNode.InnerText;
                                }
                            }

                            records.Add(info);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (logger != null && logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat(" *** ERROR *** Failed to wet windows task scheduler task records. Error: {0}", ex.Message);
                    }
                }
                return records;
            }
        }
        /// <summary>
        /// Reads the backup manager file into BackupManagerTaskStatusInfo objects. A record with no
        /// JobMonitorID or limit element keeps null for that property, while an empty element gives
        /// an empty string.
        /// </summary>
        public ArrayList GetBackupManagerTaskRecords(AgentLog logger)
        {
            ArrayList records = new ArrayList();

            if (! IsAgent())
            {
                // maintenance task persistence is a feature for agents only
                return records;
            }

            if (!File.Exists(backupManagerTaskFilename))
            {
                return records;
            }

            lock (lockBackupManagerRecord)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(backupManagerTaskFilename);
                    XmlNodeList nodeList = doc.FirstChild.ChildNodes;
                    if (nodeList.Count != 0)
                    {
                        foreach (XmlNode node in nodeList)
                        {
                            BackupManagerTaskStatusInfo info = new BackupManagerTaskStatusInfo();
                            // get node for a task
                            XmlNodeList taskNodeList = node.ChildNodes;
                            foreach (XmlNode childNode in taskNodeList)
                            {
                                ProcessNodeForString(info, childNode, logger);
                                if (childNode.Name.Equals("JobMonitorID"))
                                {
                                    info.JobMonitorID = childNode.InnerText;
                                }
                                if (childNode.Name.Equals("ResultsOutputFileUncompressedLimitSize"))
                                {
                                    info.ResultsOutputFileUncompressedLimitSize = childNode.InnerText;
                                }
                                if (childNode.Name.Equals("ResultsOutputLimitSize"))
                                {
                                    info.ResultsOutputLimitSize = childNode.InnerText;
                                }
                            }

                            records.Add(info);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("GetBackupManagerTaskRecords:GetRecords failed", ex);
                }
                return records;

            }
        }
    }
}
