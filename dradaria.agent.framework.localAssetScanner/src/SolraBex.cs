/*
 * Discovers backup jobs on the local machine from up to two backup sources and returns them as CIM
 * data tables together with an accumulated error message. The nested builder creates the collector
 * from the provider's current request, and GetAssetDiscoData reads the task's property table,
 * where a separate boolean flag enables each source. The first source is reached through a client
 * API assembly loaded at runtime, and ValidateParams, LoadDLL and AsigraConnect must run in that
 * order because each supplies what the next one needs. The second source is handled by helper
 * classes that prepare a database account and then query it. Both sources append to one shared
 * data list and one error string, which a finally block packs into the returned holder.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using Microsoft.Win32;
using dradaria.agent.framework.util;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.xmpp;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.Configuration;

namespace dradaria.agent.framework.localAssetScanner
{
    /// <summary>
    /// Backup-type asset collector whose only shown constructor is private, so instances come from
    /// the nested builder; the base class is given the Backup collector type, matching what the
    /// builder reports.
    /// </summary>
    public class SolraBex : BaseAssetCollector
    {
        /// <summary>
        /// Request captured at construction; its task parameters are read once per
        /// GetAssetDiscoData call.
        /// </summary>
        private DTORequest _TaskParams;

        /// <summary>
        /// Private so that construction goes through SolraBexBuilder, which supplies the provider's
        /// request.
        /// </summary>
        private SolraBex(DTORequest taskParameters)
            : base(AssetDiscoFactory.AssetCollectorType.Backup)
        {
            _TaskParams = taskParameters;
        }

        /// <summary>
        /// Reads the connection settings for the first source from the property table and throws
        /// MissingParameterException for the first empty one, checked in the order hostname, port,
        /// username, password. Hostname falls back to loopback when its key is absent, so it only
        /// fails when the key is present with an empty or null value. Username and password arrive
        /// Base64-encoded and are decoded as UTF-8 text here.
        /// </summary>
        private void ValidateParams(AgentLog logger, Hashtable properties, out String hostname, out String port, out String username, out String password)
        {
            hostname = String.Empty;
            port = String.Empty;
            username = String.Empty;
            password = String.Empty;

            if (logger.IsDebugEnabled) logger.Debug("ValidateParams: Processing task parameters.");

            if (properties.Contains(Keys.ASIGRA_DISCO_URI))
            {
                hostname = (String)properties[Keys.ASIGRA_DISCO_URI];
                if (logger.IsDebugEnabled) logger.DebugFormat("ValidateParams: XATARGET_URI: {0}", hostname);
            }
            else
            {
                // Loopback default; AsigraConnect tries localhost first anyway, so this value only
                // matters for the retry and for the saved configuration row.
                hostname = "127.0.0.1";
            }

            if (properties.Contains(Keys.ASIGRA_DISCO_PORT))
            {
                port = (String)properties[Keys.ASIGRA_DISCO_PORT];
                if (logger.IsDebugEnabled) logger.DebugFormat("ValidateParams: XAPORT: {0}", port);
            }

            if (properties.Contains(Keys.ASIGRA_DISCO_USERNAME))
            {
                username = Utility.Base64DecodeUTF8((String)properties[Keys.ASIGRA_DISCO_USERNAME]);
                if (logger.IsDebugEnabled) logger.DebugFormat("ValidateParams: XAUSERNAME: {0}", username);
            }

            if (properties.Contains(Keys.ASIGRA_DISCO_PASSWORD))
            {
                password = Utility.Base64DecodeUTF8((String)properties[Keys.ASIGRA_DISCO_PASSWORD]);
                // Only the fact that a password arrived is logged, never its decoded value.
                if (logger.IsDebugEnabled) logger.DebugFormat("ValidateParams: XAPASSWORD received");
            }

            // A key that is present but maps to a non-string value fails at the cast above with
            // InvalidCastException rather than reaching these checks.
            if (String.IsNullOrEmpty(hostname)) throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_MIS_003"));
            if (String.IsNullOrEmpty(port)) throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_MIS_002"));
            if (String.IsNullOrEmpty(username)) throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_042"));
            if (String.IsNullOrEmpty(password)) throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_033"));
        }

        /// <summary>
        /// Locates and loads the client API assembly, returning the assembly, the path used, its
        /// file version and the factory type that AsigraConnect invokes. Every failure is turned
        /// into a plain Exception with a user-readable message, so callers see only that message.
        /// </summary>
        private void LoadDLL(AgentLog logger, out Assembly dllFile, out String path, out String dllVersion, out Type factoryType)
        {
            String error = String.Empty;
            dllVersion = String.Empty;

            dllFile = null;
            path = String.Empty;
            factoryType = null;

            try
            {
                if (logger.IsDebugEnabled) logger.Debug("LoadDLL: Loading AsigraDSClientApi.dll...");

                try
                {
                    // A missing key makes OpenSubKey return null and a missing value makes
                    // GetValue return null; either way the next dereference throws, the catch
                    // below clears the path, and the fallback folder is used.
                    RegistryKey dllKey = Registry.LocalMachine.OpenSubKey(RegistryConstants.ASIGRA_DLL_REGISTRY_KEY);
                    path = dllKey.GetValue("AsigraDLL").ToString();
                }
                catch (Exception ex)
                {
                    // Default to assemblies in the same folder as this executable.
                    path = String.Empty;
                }

                // The fallback also applies when the registry names a file that no longer exists
                // on disk.
                if (String.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    String dir = AppDomain.CurrentDomain.BaseDirectory;
                    if (logger.IsDebugEnabled) logger.DebugFormat("LoadDLL: API DLLs not found at {0}. Defaulting to {1}.", path, dir);
                    path = Path.Combine(dir, "AsigraDSClientApi.dll");
                }

                // GetVersionInfo throws FileNotFoundException for a missing file, which is an
                // IOException and lands in the first catch. FileVersion can be null when the file
                // has no version resource, and AsigraConnect then treats it like version 1.0.
                dllVersion = FileVersionInfo.GetVersionInfo(path).FileVersion;
                dllFile = Assembly.LoadFile(path);
                // The factory type is looked up by name because the assembly is only known at
                // runtime.
                factoryType = dllFile.GetType("AsigraDSClientApi.ApiFactory");
                if (logger.IsDebugEnabled) logger.DebugFormat("LoadDLL: API DLLs found at {0}", path);
                
                //Save the DLL path to the config file
                DiscoveryConfig.Instance.AsigraDLL = path;
                // The config is saved only after the load succeeds, so the next run starts from a
                // path known to work; a failing save is reported through the general catch as a
                // load error.
                DiscoveryConfig.Instance.Save();
            }
            catch (IOException ex)
            {
                // Catch order matters: IOException and BadImageFormatException are more specific
                // than Exception, and each needs its own message. The bad-image case is typically
                // a 32/64-bit mismatch between this process and the assembly.
                error = String.Format("Could not access DS-Client API DLLs from {0}. Please check that they are in the correct folder.", GetDirFromFileName(path));
                if (logger.IsErrorEnabled) logger.ErrorFormat("LoadDLL: {0}", error);
                throw new Exception(error);
            }
            catch (BadImageFormatException ex)
            {
                error = "Incorrect DLL version. Please use the DLL corresponding to the correct bit version of your CPU.";
                if (logger.IsErrorEnabled) logger.ErrorFormat("LoadDLL: {0}", error);
                throw new Exception(error);
            }
            catch (Exception ex)
            {
                error = String.Format("Error loading API DLLs from {0}.", GetDirFromFileName(path));
                if (logger.IsErrorEnabled) logger.ErrorFormat("LoadDLL: {0}", error);
                throw new Exception(error);
            }
        }

        /// <summary>
        /// Returns the directory part of a path for error messages, or the input unchanged when
        /// Path.GetDirectoryName rejects it. For example, a path ending in a folder name followed
        /// by a file name yields that folder's path.
        /// </summary>
        private String GetDirFromFileName(String path)
        {
            String dir = path;
            try
            {
                dir = Path.GetDirectoryName(path);
            }
            catch (Exception ex)
            {
                // Path invalid.
            }
            return dir;
        }

        /// <summary>
        /// Creates a connection through the factory's static CreateConnection method, first on
        /// localhost and then on the configured hostname. The retry is skipped when the first
        /// attempt fails with a logon failure, because other credentials won't come from a
        /// different host. The argument list depends on the assembly version: 1.0 or unknown
        /// versions take four arguments, and later versions take five, including the version string
        /// and a trailing zero.
        /// </summary>
        private Object AsigraConnect(AgentLog logger, Type factoryType, String hostname, String port, String username, String password, String dllVersion)
        {
            Object apiConn = null;
            Object[] parameters = null;
            String error = String.Empty;
           
            try
            {
                if (logger.IsDebugEnabled) logger.Debug("AsigraConnect: Attempting to connect to DS-Client.");

                // Only the port comes from the task here; the host is always localhost on the
                // first attempt.
                String uri = String.Format("https://localhost:{0}/api", port);

                // Example: version "1.0", null or empty gives four arguments with the literal
                // "1.0"; any other version string is passed through with a fifth argument of 0.
                if (String.IsNullOrEmpty(dllVersion) || dllVersion.Equals("1.0"))
                {
                    parameters = new Object[] { uri, "1.0", username, password };
                }
                else
                {
                    parameters = new Object[] { uri, dllVersion, username, password, 0 };
                }

                // The target argument is ignored for a static method call; exceptions thrown
                // inside CreateConnection arrive wrapped, which is why the catch inspects
                // InnerException.
                apiConn = factoryType.InvokeMember("CreateConnection", BindingFlags.InvokeMethod, null, factoryType, parameters);
                if (logger.IsDebugEnabled) logger.Debug("AsigraConnect: Connection to DS-Client established.");
            }
            catch (Exception ex)
            {
                // Matching is done on message text, so a logon failure reported with different
                // wording falls through to the hostname retry.
                if (ex.InnerException != null && ex.InnerException.Message.Contains("Logon failure"))
                {
                    error = "Logon failure: unknown user name or bad password.";
                    if (logger.IsErrorEnabled) logger.ErrorFormat("AsigraConnect: {0}", error);
                    throw new Exception(error);
                }
                else
                {
                    // Try the configured hostname instead of 'localhost'.
                    try
                    {
                        String uri = String.Format("https://{0}:{1}/api", hostname, port);

                        if (String.IsNullOrEmpty(dllVersion) || dllVersion.Equals("1.0"))
                        {
                            // Normalizes a null or empty version to "1.0" so the retry uses the
                            // same four-argument form as the first attempt.
                            dllVersion = "1.0";
                            parameters = new Object[] { uri, dllVersion, username, password };
                        }
                        else
                        {
                            parameters = new Object[] { uri, dllVersion, username, password, 0 };
                        }

                        apiConn = factoryType.InvokeMember("CreateConnection", BindingFlags.InvokeMethod, null, factoryType, parameters);
                    }
                    catch (Exception exception)
                    {
                        if (exception.InnerException != null && exception.InnerException.Message.Contains("Logon failure"))
                        {
                            error = "Logon failure: unknown user name or bad password.";
                        }
                        else
                        {
                            // Any other failure on the retry is reported as a listening-address or
                            // port problem, whatever the inner cause.
                            error = "Could not establish connection with DS-Client. The listening IP or port may be misconfigured.";
                        }
                        if (logger.IsErrorEnabled) logger.ErrorFormat("AsigraConnect: {0}", error);
                        throw new Exception(error);
                    }
                }
            }

            return apiConn;
        }

        /// <summary>
        /// Runs both discovery sources and always returns a holder whose data array holds what was
        /// collected, even after errors. The first source's errors are captured into errorMsg with
        /// a prefix, and the second source's errors are appended with a separator-delimited label,
        /// so one source failing does not stop the other. Only a flag value that Boolean.Parse
        /// rejects escapes as an exception, after the finally block has run.
        /// </summary>
        public override T_CimHolder GetAssetDiscoData()
        {
            Hashtable taskParams = null;
            String errorMsg = String.Empty;
            var backupData = new List<T_CimData>();
            T_CimHolder backupHolder = new T_CimHolder();
            AgentLog logger = AgentLog.GetLogger(AgentLog.LoggerType.AGENT);
            // Message returned by the account-preparation step; the finally block decides whether
            // it becomes part of the error.
            String configUpdateMessage = string.Empty;

            try
            {
                logger.DebugFormat("PopulateBackupInfo started");

                #region Get_Task_Properties
                try
                {
                    // A failure here is logged and leaves taskParams null, so the method falls
                    // through to the missing-property warning and returns an empty holder carrying
                    // this message.
                    taskParams = _TaskParams.getTaskParameter();
                }
                catch (Exception ex)
                {
                    errorMsg = String.Format("PopulateBackupInfo: Could not retrieve task parameters. Exception: {0}", ex.ToString());
                    NALocalAssetScanner.logger.Error(errorMsg);
                }
                #endregion

                #region Backup_Discovery
                if (taskParams != null && taskParams.Contains(Keys.ASSET_DISCO_PROPERTY))
                {
                    Hashtable properties = (Hashtable)taskParams[Keys.ASSET_DISCO_PROPERTY];
                    #region Asigra_Discovery

                    // Boolean.Parse accepts only "True" or "False", ignoring case and surrounding
                    // whitespace; any other value throws outside this branch's try.
                    if (properties.Contains(Keys.ASSET_DISCO_ASIGRA) && Boolean.Parse(properties[Keys.ASSET_DISCO_ASIGRA].ToString()))
                    {
                        try
                        {
                            if (logger.IsDebugEnabled) logger.Debug("PopulateBackupInfo: Performing Asigra discovery.");
                            String hostname, port, username, password;
                            String dllVersion = String.Empty;
                            var backupSets = new List<Dictionary<String, String>>();

                            // Validation runs before any service or assembly work, so missing
                            // settings fail fast and end up in errorMsg through the catch below.
                            ValidateParams(logger, properties, out hostname, out port, out username, out password);

                            // The service must both exist and be running; each case has its own
                            // message, thrown into this branch's catch.
                            if (ServiceUtil.ServiceExists("DS-Client"))
                            {
                                if (logger.IsDebugEnabled) logger.Debug("PopulateBackupInfo: DS-Client service found.");
                                if (ServiceUtil.IsRunning("DS-Client"))
                                {
                                    if (logger.IsDebugEnabled) logger.Debug("PopulateBackupInfo: DS-Client service running.");
                                    String dllPath = string.Empty;
                                    Assembly dllFile = null;
                                    Object apiConn = null;
                                    Type factoryType = null;

                                    // LoadDLL must come first because it supplies the version and
                                    // factory type that AsigraConnect needs.
                                    LoadDLL(logger, out dllFile, out dllPath, out dllVersion, out factoryType);
                                    apiConn = AsigraConnect(logger, factoryType, hostname, port, username, password, dllVersion);

                                    try
                                    {
                                        #region API_Calls
                                        // The cast assumes backup_sets yields an object array; a
                                        // different result throws and is reported as an ApiError.
                                        Object[] backupObjects = (Object[])ReflectionHelper.InvokeMember(apiConn, "backup_sets");
                                        Object apiObject = null;
                                        Dictionary<String, String> returnObject = null;

                                        // Gather backup job data.
                                        for (int index = 0; index < backupObjects.Length; index++)
                                        {
                                            // Null entries are skipped without being counted, so
                                            // the row count can be lower than the array length.
                                            if (backupObjects[index] != null)
                                            {
                                                if (logger.IsDebugEnabled) logger.DebugFormat("PopulateBackupInfo: Retrieving info for backup set {0}.", index);
                                                returnObject = new Dictionary<String, String>();

                                                apiObject = backupObjects[index];

                                                // Backup Set ID
                                                String value = ReflectionHelper.InvokeMember(apiObject, "getID").ToString();
                                                if (logger.IsDebugEnabled) logger.DebugFormat("PopulateBackupInfo: Backup Set ID: {0}", value);
                                                returnObject.Add("JobGuid", value);

                                                // Backup Job Name(user defined)
                                                value = ReflectionHelper.InvokeMember(apiObject, "getName").ToString();
                                                if (logger.IsDebugEnabled) logger.DebugFormat("PopulateBackupInfo: Backup Job Name: {0}", value);
                                                returnObject.Add("JobName", value);

                                                // ComputerName(Device Backed Up)
                                                value = ReflectionHelper.InvokeMember(apiObject, "getComputerName").ToString();
                                                if (logger.IsDebugEnabled) logger.DebugFormat("PopulateBackupInfo: Backed Up Device: {0}", value);
                                                returnObject.Add("DeviceName", value);

                                                // Backup Job Data Type
                                                Object backupDataType = ReflectionHelper.InvokeMember(apiObject, "getDataType");
                                                value = BackupEnumType.GetDescription(backupDataType);
                                                if (logger.IsDebugEnabled) logger.DebugFormat("PopulateBackupInfo: Backup Data Type: {0}", value);
                                                returnObject.Add("SetDesc", value);

                                                // Backup Job Last Run Time
                                                try
                                                {
                                                    // The enum type is resolved from the loaded assembly
                                                    // by name, since it is not available at compile
                                                    // time.
                                                    Object activityObj1 = Enum.Parse(dllFile.GetType("AsigraDSClientApi.EActivityType"), "EActivityType__Backup");
                                                    Object activityObj2 = ReflectionHelper.InvokeMember(apiObject, "getLastActivityOfType", BindingFlags.InvokeMethod, new Object[] { activityObj1 });
                                                    int startTime = 0;
                                                    // start_time is read as a field, not a method, and
                                                    // parsed as Unix seconds; a missing backup activity
                                                    // or a non-numeric value ends up in the catch below.
                                                    startTime = Int32.Parse(ReflectionHelper.InvokeMember(activityObj2, "start_time", BindingFlags.GetField).ToString());
                                                    if (logger.IsDebugEnabled) logger.DebugFormat("PopulateBackupInfo: Last Backup Start Time (Unix): {0}", startTime);
                                                    value = Utility.UnixTimeToDateTime(startTime).ToString("yyyy-MM-dd HH:mm:ss");
                                                    if (logger.IsDebugEnabled) logger.DebugFormat("PopulateBackupInfo: Last Backup Start Time (Date/Time): {0}", value);
                                                    returnObject.Add("JobSchedule", value);
                                                }
                                                catch (Exception ex)
                                                {
                                                    if (logger.IsDebugEnabled) logger.DebugFormat("PopulateBackupInfo: Could not get last backup time for set {0}", index);
                                                }

                                                backupSets.Add(returnObject);
                                            }
                                        }
                                        #endregion
                                    }
                                    catch (Exception ex)
                                    {
                                        // Rethrown with the ApiError prefix so the outer catch
                                        // records it as this branch's error message.
                                        errorMsg = "ApiError: " + ex.Message;
                                        if (logger.IsErrorEnabled) logger.ErrorFormat("PopulateBackupInfo: {0}", errorMsg);
                                        throw new Exception(errorMsg);
                                    }
                                    finally
                                    {
                                        // Logout runs whether the read succeeded or not; its own
                                        // failure is only logged, so it never replaces the
                                        // exception already propagating from the read.
                                        if (apiConn != null)
                                        {
                                            try
                                            {
                                                if (logger.IsDebugEnabled) logger.Debug("PopulateBackupInfo: Attempting to disconnect from DS-Client.");
                                                ReflectionHelper.InvokeMember(apiConn, "logout");
                                                if (logger.IsDebugEnabled) logger.Debug("PopulateBackupInfo: Successfully disconnected from DS-Client.");
                                            }
                                            catch (Exception ex)
                                            {
                                                errorMsg = "PopulateBackupInfo: Error invoking logout process for DS-Client.";
                                                if (logger.IsErrorEnabled) logger.ErrorFormat(errorMsg);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    errorMsg = "The DS-Client service is not started.";
                                    if (logger.IsErrorEnabled) logger.ErrorFormat("PopulateBackupInfo: {0}", errorMsg);
                                    throw new Exception(errorMsg);
                                }
                            }
                            else
                            {
                                errorMsg = "A DS-Client is not installed on this device.";
                                if (logger.IsErrorEnabled) logger.ErrorFormat("PopulateBackupInfo: {0}", errorMsg);
                                throw new Exception(errorMsg);
                            }

                            // Populate the CIMDataTable
                            var bsKeys = new List<Dictionary<String, String>>();
                            foreach (var dictBackupSet in backupSets)
                            {
                                try
                                {
                                    var t = new Dictionary<String, String>();
                                    CimHelper.AddDataValue(t, "DiscoveryType", "XABackup");
                                    CimHelper.AddDataValue(t, "JobType", "XABackup");
                                    CimHelper.AddDataValue(t, "JobGuid", dictBackupSet["JobGuid"]);
                                    CimHelper.AddDataValue(t, "JobName", dictBackupSet["JobName"]);
                                    CimHelper.AddDataValue(t, "DeviceName", dictBackupSet["DeviceName"]);
                                    CimHelper.AddDataValue(t, "SetDesc", dictBackupSet["SetDesc"]);
                                    if (dictBackupSet.ContainsKey("JobSchedule")) CimHelper.AddDataValue(t, "JobSchedule", dictBackupSet["JobSchedule"]);
                                    bsKeys.Add(t);
                                }
                                catch (Exception ex)
                                {
                                    errorMsg = String.Format("PopulateBackupInfo: Exception: {0}", ex.ToString());
                                    if (logger.IsErrorEnabled) logger.Error(errorMsg);
                                }
                            }
                            // Tables are added only when at least one set was read, so an empty
                            // result adds neither the job table nor the configuration row.
                            if (backupSets.Count > 0)
                            {
                                CimHelper.AddCimDataTable(backupData, "BackupJob", BackupKeys.BACKUPSET_FIELDS, BackupKeys.BACKUPSET_KEYS, bsKeys.ToArray());

                                // Configuration details, if any.
                                try
                                {
                                    var t = new Dictionary<String, String>();
                                    CimHelper.AddDataValue(t, "DiscoveryType", "XABackup");
                                    // The configuration row records the connection settings used
                                    // for this run, with the credentials Base64-encoded again for
                                    // transport.
                                    CimHelper.AddDataValue(t, "TargetURI", hostname);
                                    CimHelper.AddDataValue(t, "Port", port);
                                    CimHelper.AddDataValue(t, "Account", XMPPHelper.base64Encode(username));
                                    CimHelper.AddDataValue(t, "Password", XMPPHelper.base64Encode(password));
                                    CimHelper.AddCimDataTable(backupData, "BackupDiscoConfig", BackupKeys.BACKUPCONFIG_FIELDS, BackupKeys.BACKUPCONFIG_KEYS, t);
                                }
                                catch (Exception ex)
                                {
                                    errorMsg = String.Format("PopulateBackupInfo: Exception: {0}", ex.ToString());
                                    if (logger.IsErrorEnabled) logger.Error(errorMsg);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the message is kept; the finally below prefixes any non-empty
                            // message, including per-row errors logged above that did not abort
                            // the branch.
                            errorMsg = ex.Message;
                        }
                        finally
                        {
                            if (!String.IsNullOrEmpty(errorMsg))
                            {
                                errorMsg = String.Format("Asigra: {0}", errorMsg);
                            }
                        }
                    }
                    else
                    {
                        if (NALocalAssetScanner.logger.IsWarnEnabled) NALocalAssetScanner.logger.WarnFormat("PopulateBackupInfo: Did not receive {0} parameter OR {0} is FALSE.", Keys.ASSET_DISCO_ASIGRA);
                    }
                    #endregion
                    #region BackupExec_Discovery

                    // Runs independently of the first source's outcome, so both can contribute
                    // rows and errors.
                    if (properties.Contains(Keys.ASSET_DISCO_BACKUP_EXEC) && Boolean.Parse(properties[Keys.ASSET_DISCO_BACKUP_EXEC].ToString()))
                    {
                        if (logger.IsInfoEnabled) logger.Info("About to do BackupExec discovery...");
                        try
                        {
                            String dbInstance = Utility.ExtractParameter(properties, Keys.EXEC_DISCO_INSTANCE);
                            // Credentials are Base64-decoded here, as in ValidateParams, and
                            // re-encoded for the configuration row below.
                            String username = Utility.Base64DecodeUTF8(Utility.ExtractParameter(properties, Keys.EXEC_DISCO_ACCOUNT));
                            String password = Utility.Base64DecodeUTF8(Utility.ExtractParameter(properties, Keys.EXEC_DISCO_PASSWORD));
                            String dbName = Utility.ExtractParameter(properties, Keys.EXEC_DISCO_DB);
                            String targetUri = "localhost";

                           // Runs before discovery; its result is kept for the finally block,
                           // which reports it only alongside errors or when no data was collected.
                           configUpdateMessage = CreateBackupExecUser.Execute(logger, targetUri, username, password, dbInstance, dbName);
                            
                            string origInstance = dbInstance;

                            // Example: "mssqlserver" in any letter case makes the query use an
                            // empty instance name, while origInstance keeps the name as given for
                            // the configuration row.
                            if (dbInstance.Equals("MSSQLSERVER",  StringComparison.OrdinalIgnoreCase))
                            {
                                if(logger.IsWarnEnabled) logger.WarnFormat("Setting dbInstance to Empty because it is:{0}",dbInstance);

                                // run the query against the default MSSQLSERVER instance
                                if(logger.IsWarnEnabled)logger.WarnFormat("dbInstance for BackupDiscoConfig remains:{0}",origInstance);
                                dbInstance = "";
                            }

                            List<Dictionary<String, String>> backupSets = BackupExecDiscovery.DoBackupExecDiscovery(logger, dbInstance, username, password, dbName, targetUri);
                            // Unlike the first source, the job table is added even when no sets
                            // were found; only the configuration row depends on the count.
                            CimHelper.AddCimDataTable(backupData, "BackupJob", BackupKeys.BACKUPSET_FIELDS, BackupKeys.BACKUPSET_KEYS, backupSets.ToArray());

                            // Configuration details, if any.
                            if (backupSets.Count > 0)
                            {
                                var dict = new Dictionary<String, String>();
                                dict.Add("DiscoveryType", "BackupExec");
                                dict.Add("TargetURI", targetUri);
                                dict.Add("Instance", origInstance);
                                dict.Add("DBName", dbName);
                                dict.Add("Account", XMPPHelper.base64Encode(username));
                                dict.Add("Password", XMPPHelper.base64Encode(password));
                                CimHelper.AddCimDataTable(backupData, "BackupDiscoConfig", BackupKeys.BACKUPCONFIG_FIELDS, BackupKeys.BACKUPCONFIG_KEYS, dict);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (logger.IsErrorEnabled) logger.ErrorFormat("GetAssetDiscoData: {0}", ex.Message);
                            // Appended rather than assigned so an error already recorded for the
                            // first source is kept; the separator-delimited label marks where this
                            // source's part begins.
                            errorMsg += "|||||BackupExec:|||||" + NLocalMsg.Get_MultilineException_String( ex.Message );
                        }
                    }
                    else
                    {
                        if (NALocalAssetScanner.logger.IsWarnEnabled) NALocalAssetScanner.logger.WarnFormat("PopulateBackupInfo: Did not receive {0} parameter OR {0} is FALSE.", Keys.ASSET_DISCO_BACKUP_EXEC);
                    }
                    #endregion
                }
                else
                {
                    if (NALocalAssetScanner.logger.IsWarnEnabled) NALocalAssetScanner.logger.WarnFormat("PopulateBackupInfo: Did not receive {0} parameter.", Keys.ASSET_DISCO_PROPERTY);
                }
                #endregion
            }
            finally
            {
                // Always runs, so whatever rows were collected before a failure are still placed
                // in the holder.
                NALocalAssetScanner.logger.Info("PopulateBackupInfo ended");

                // After having (attempted) discovery on all backup solutions send a list of backup sets to the server.
                backupHolder.CimDataArray = backupData.ToArray();
                // An error message is set when either string is non-empty. The account-preparation
                // message is added to it only when no rows at all were collected; otherwise it is
                // just logged, and ErrorMessage may then be an empty string.
                if (!String.IsNullOrEmpty(errorMsg) || !string.IsNullOrEmpty(configUpdateMessage))
                {
                    if (!string.IsNullOrEmpty(configUpdateMessage))
                    {
                        if (logger.IsErrorEnabled) logger.ErrorFormat("GetAssetDiscoData: ConfigurationUpdateMessage: {0}", configUpdateMessage);

                        if (backupData.Count == 0)
                        {
                            errorMsg += NLocalMsg.Get_MultilineException_String(configUpdateMessage);
                        }
                    }
                    NALocalAssetScanner.logger.ErrorFormat("PopulateBackupInfo: {0}", errorMsg);
                    backupHolder.ErrorMessage = errorMsg;
                }
            }

            return backupHolder;
        }

        /// <summary>
        /// Builder registered for the Backup collector type; each BuildAssetCollector call creates
        /// a new collector from the provider's current request.
        /// </summary>
        public class SolraBexBuilder : IAssetCollectorBuilder
        {
            private IDTORequestProvider _RequestProvider;

            public SolraBexBuilder(IDTORequestProvider dtoRequest)
            {
                _RequestProvider = dtoRequest;
            }

            public AssetDiscoFactory.AssetCollectorType CollectorType
            {
                get
                {
                    // Must match the type passed to the base constructor so that the factory and
                    // the collector agree.
                    return AssetDiscoFactory.AssetCollectorType.Backup;
                }
            }

            public IAssetCollector BuildAssetCollector()
            {
                // Reads RequestDTO at build time, not in the builder's constructor, so later
                // requests from the provider are picked up.
                return new SolraBex(_RequestProvider.RequestDTO);
            }
        }
    }
}
