/*
 * Wraps one agent object in a process-wide singleton that connects it to a configured server,
 * starts and stops policy runs, and reports their status and output. Every public call on the
 * manager takes one lock. Execute and IsPolicyRunning first call Initialize, which connects lazily
 * and reconnects when server or proxy settings change; the other calls go straight to the agent.
 * Each call then turns the agent's integer code into a result object. The result classes share a
 * base that holds a success or failure type, an integer code and an optional exception, and the
 * subclasses add an instance id, a job status or a log file. A static helper reads the Windows
 * registry to detect .NET 4 and PowerShell 2.0.
 */
using System;
using System.Text;
using TorreDex;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using System.IO;
using System.Threading;

namespace AutomationManager
{
    /// <summary>
    /// Only one instance exists, reached through Instance, because the constructor is private.
    /// </summary>
    public class AutomationManager
    {
        /// <summary>
        /// Built when the class is first used, so the first caller pays for directory creation,
        /// file cleanup and the 30-second pause in Cleanup.
        /// </summary>
        public static readonly AutomationManager Instance = new AutomationManager();
        /// <summary>
        /// Agent connection shared by every public method; all calls to it are made while holding
        /// lockAccess.
        /// </summary>
        private TorreDex.AgentImpl agentImpl;
        /// <summary>
        /// True only after agentImpl.Initialize returned 0 for the current settings; Shutdown and a
        /// detected settings change set it back to false.
        /// </summary>
        private Boolean initialized = false;
        private const int DEFAULT_CLEANUP_TIME_HRS = 24;
        /// <summary>
        /// Folder under the script directory that is handed to the agent as its log location,
        /// receives the result files written by GetLog, and is scanned by the cleanup passes.
        /// </summary>
        private String logPath = String.Empty;
        private const String LOGFILENAME = "AutomationManager.log";
        private AgentLog m_Logger;
        /// <summary>
        /// Snapshot of server and proxy settings taken at the last successful Initialize, compared
        /// with a fresh snapshot on each later Initialize.
        /// </summary>
        private ConnectionData cachedConnectionData;
        //Locking
        private  object lockAccess = new object();

        /// <summary>
        /// Order matters: the folder must exist before Cleanup scans it, and the agent object must
        /// exist before any public call can reach it.
        /// </summary>
        private AutomationManager()
        {
            agentImpl = new TorreDex.AgentImpl();
            logPath = RemoteExecutionTaskUtil.GetScriptDir() + @"\AutomationManager";

            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }
            // Removes files last written more than a day ago by earlier runs, then blocks for 30
            // seconds before the logger is created.
            Cleanup();

            log4net.ILog log = log4net.LogManager.GetLogger("AutomationManagerInterface");
            m_Logger = new AgentLog(log, null, null);
            m_Logger.Info("AutomationManager::AutomationManager working");
            // Initial snapshot only; IsConnectionDataSame is consulted only once initialized is
            // true, and by then Initialize has replaced this value.
            cachedConnectionData = new ConnectionData(m_Logger);
            
        }

        /// <summary>
        /// Converts the text to ASCII bytes and returns them as Base64, so "ab" becomes "YWI=";
        /// characters outside ASCII become '?' before encoding.
        /// </summary>
        private String Base64Encode(String input)
        {
            byte[] toEncodeAsBytes = System.Text.Encoding.ASCII.GetBytes(input);
            String returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        /// <summary>
        /// Called by Execute and IsPolicyRunning while they hold the lock. If already connected
        /// with unchanged settings it returns success at once; if the settings changed it shuts the
        /// agent down and connects again. Any exception becomes a FAIL result with code 1.
        /// </summary>
        private AutomationManagerResult Initialize()
        {
            try
            {
                // The old connection is shut down first so that the agent is initialized again
                // below with the new server or proxy settings.
                if (initialized && !IsConnectionDataSame())
                {
                    m_Logger.InfoFormat("AutomationManager::AutomationManager: connection data changed");
                    initialized = false;
                    agentImpl.Shutdown();
                }

                if (initialized)
                {
                    return new AutomationManagerResult(AutomationManagerResult.Type.SUCCESS);
                }
                StringBuilder sb = new StringBuilder();
                String split = "|";
                sb.Append(ServerConfig.Instance.Protocol);
                sb.Append("://");
                sb.Append(ServerConfig.Instance.ServerIP);

                if (ServerConfig.Instance.Port != 80 && ServerConfig.Instance.Port != 443)
                {
                    m_Logger.Info("AutomationManager::AutomationManager port is not 80 or 443");
                    sb.Append(":");
                    sb.Append(ServerConfig.Instance.Port);
                }
                sb.Append(split);
                sb.Append("agent");
                sb.Append(split);
                sb.Append(Base64Encode(ApplianceConfig.Instance.ApplianceID.ToString()));
                // The proxy fields come from a fresh snapshot. Each optional field is appended
                // only if the field before it is present, so a proxy user with no proxy string is
                // dropped.
                ConnectionData connectionData = new ConnectionData(m_Logger);
                if (!String.IsNullOrEmpty(connectionData.ProxyString))
                {
                    sb.Append(split);
                    sb.Append(connectionData.ProxyString);
                    if (!String.IsNullOrEmpty(connectionData.ProxyUser))
                    {
                        sb.Append(split);
                        sb.Append(connectionData.ProxyUser);

                        if (!String.IsNullOrEmpty(connectionData.ProxyPassword))
                        {
                            sb.Append(split);
                            sb.Append(connectionData.ProxyPassword);
                        }
                    }
                }
                // The whole pipe-separated string is Base64-encoded again before it is passed to
                // the agent together with the log folder.
                String connectData = Base64Encode(sb.ToString());
                int status = agentImpl.Initialize(connectData, logPath);
                // 0 is the only status treated as success.
                if (status == 0)
                {
                    initialized = true;
                    // Records the settings in force at connect time, so the next Initialize can
                    // tell whether they have changed.
                    cachedConnectionData = new ConnectionData(m_Logger);
                    
                }
                else
                {
                    String errMessage = "Failed to Initialize AutomationManager. Call returned error code:" + status.ToString();
                    // After a failed connect the agent is shut down and initialized stays false,
                    // so the next call retries from the start.
                    agentImpl.Shutdown();
                    m_Logger.Error(errMessage);
                    return new AutomationManagerResult(AutomationManagerResult.Type.FAIL, status);
                }
            }
            catch (Exception e)
            {
                return new AutomationManagerResult(AutomationManagerResult.Type.FAIL, e);
            }

            return new AutomationManagerResult(AutomationManagerResult.Type.SUCCESS);
        }

        /// <summary>
        /// Takes a new snapshot of the current settings and compares it with the cached one field
        /// by field.
        /// </summary>
        private Boolean IsConnectionDataSame()
        {
            ConnectionData newdata = new ConnectionData(m_Logger);
            return newdata.Equals(cachedConnectionData);
        }

        //This method cleans up the files in the logPath created earlier than 24 hours.
        private void Cleanup()
        {
            try
            {


                // A missing folder is created and nothing is deleted; otherwise four file patterns
                // are pruned with the 24-hour limit and no excluded name.
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);

                }
                else
                {

                    // This pattern matches the files GetLog writes, so stored policy output is
                    // removed here once it is more than a day past its last write.
                    CleanFilesFromTemp(logPath, "AutomationManagerResult-*", DEFAULT_CLEANUP_TIME_HRS, string.Empty);
                    CleanFilesFromTemp(logPath, "*.txt", DEFAULT_CLEANUP_TIME_HRS, string.Empty);
                    CleanFilesFromTemp(logPath, "*.log", DEFAULT_CLEANUP_TIME_HRS, string.Empty);
                    CleanFilesFromTemp(logPath, "*.ps1", DEFAULT_CLEANUP_TIME_HRS, string.Empty);

                }
                
            }
            catch (Exception e)
            {
                m_Logger.Info("AutomationManager::AutomationManager:Cleanup " + e.Message);
            }

            //We are sleeping here to ensure that there are no locked files while
            //we are trying to clean-up.
            try
            {
                // The pause runs after the deletions, whether or not they failed.
                Thread.Sleep(TimeSpan.FromSeconds(30));
            }
            catch (Exception) 
            { 
                // do nothing
            }
        }
        
        
        /// <summary>
        /// Deletes the files in path that match filter and were last written more than hours ago,
        /// skipping only the file named by exclude. Every error, from listing the folder or from
        /// deleting a file, is swallowed, so a locked file simply stays until a later pass.
        /// </summary>
        private void CleanFilesFromTemp(String path, String filter, int hours, String exclude)
        {
            try
            {
                String[] files = Directory.GetFiles(path, filter);
                foreach (String s in files)
                {
                    if (!String.IsNullOrEmpty(exclude)) {
                        // The exclusion compares full paths as exact strings, so exclude must be a
                        // bare file name spelled as the listing returns it; Execute passes
                        // LOGFILENAME so that the manager's own log survives.
                        if (s.Equals(path + "\\" + exclude))
                            continue;
                    }
                    
                    FileInfo fi = new FileInfo(s);
                    // Example: a file last written at 09:00 the day before, with hours 24, gets a
                    // cutoff of 09:00 today and is deleted by any pass after that moment.
                    DateTime dt = fi.LastWriteTime + new TimeSpan(0, hours, 0, 0);
                    if (DateTime.Compare(dt, System.DateTime.Now) < 0)
                    {
                        try
                        {
                            fi.Delete();
                        }
                        catch (Exception)
                        {
                            // do nothing
                        }
                    }
                }
            }
            catch ( Exception )
            { 
                //do nothing.
            }
        }

        /// <summary>
        /// Reports whether a policy has a running instance. It connects first, asks the agent, and
        /// assigns both out values on every path; startTime falls back to a fixed time set in code
        /// when no usable time is returned.
        /// </summary>
        public AutomationManagerResult IsPolicyRunning(String policyID, out DateTime startTime, out Boolean isRunning)
        {
            lock (lockAccess)
            {
                AutomationManagerResult result = Initialize();

                // An Initialize failure is returned as an execution result carrying only the
                // exception; if Initialize failed with an agent status, that exception is null and
                // the code becomes 1.
                if (!result.IsSuccess())
                {
                    // C# requires out parameters to be assigned before returning, hence the
                    // placeholder values here.
                    startTime = System.DateTime.Now;
                    isRunning = false;
                    return new AutomationManagerExecutionResult(AutomationManagerResult.Type.FAIL, result.getException());
                }

                String startTimeStr = String.Empty;
                int status;
                try
                {
                    status = agentImpl.IsPolicyInstanceRunning(policyID, ref startTimeStr);
                    if (!String.IsNullOrEmpty(startTimeStr))
                    {
                        try
                        {
                            // DateTime.Parse follows the current culture; any string it rejects
                            // yields the fixed fallback time instead of an error.
                            startTime = DateTime.Parse(startTimeStr);
                        }
                        catch (Exception)
                        {
                            startTime = new System.DateTime(1970, 1, 1, 00, 00, 00, 000);
                        }
                    }
                    else
                    {
                        startTime = new System.DateTime(1970, 1, 1, 00, 00, 00, 000);
                    }
                    
                
                    // Status 1 or 31007 counts as not running and yields FAIL carrying that
                    // status. Any other status, 0 included, counts as running and yields SUCCESS
                    // carrying the status unchanged, so ReturnCode can be non-zero on success.
                    if (status == 1 || status == 31007)
                    {
                        isRunning = false;
                        return new AutomationManagerResult(AutomationManagerResult.Type.FAIL, status);
                    }
                    else
                    {
                        isRunning = true;
                        return new AutomationManagerResult(AutomationManagerResult.Type.SUCCESS, status);
                    }
                    

                }
                catch (Exception e)
                {
                    startTime = new System.DateTime(1970, 1, 1, 00, 00, 00, 000);
                    isRunning = false;
                    return new AutomationManagerResult(AutomationManagerResult.Type.FAIL, e);
                }
                
            }
        }

        /// <summary>
        /// Executes the AutomationManager policy, and returns the policy Instance Id.
        /// </summary>
        /// <param name="amep">AutomationManagerExecutionParameter object containing the parameter</param>
        /// <returns></returns>
        public AutomationManagerExecutionResult Execute(AMExecutionParameters amep)
        {
            // Housekeeping runs before connecting, and the .log pass keeps the file named by
            // LOGFILENAME.
            lock (lockAccess)
            {
                String policyInstanceID = "";
                try
                {

                    //clean up "log", "txt" files
                    CleanFilesFromTemp(logPath, "*.txt", DEFAULT_CLEANUP_TIME_HRS, string.Empty);
                    CleanFilesFromTemp(logPath, "*.log", DEFAULT_CLEANUP_TIME_HRS, LOGFILENAME);
                    CleanFilesFromTemp(logPath, "*.ps1", DEFAULT_CLEANUP_TIME_HRS, string.Empty);

                    // A failed Initialize is reported by its code only; any exception it held is
                    // not passed on.
                    AutomationManagerResult result = Initialize();
                    if (!result.IsSuccess())
                    {
                        return new AutomationManagerExecutionResult(AutomationManagerResult.Type.FAIL, result.ReturnCode());
                    }

                    // All three values stay null when no Credential is supplied, and the agent
                    // receives them as null.
                    String userName = null;
                    String domain = null;
                    String password = null;
                    // Logged before the call; the password text itself is not written to the log.
                    LogPassedInParameters(amep);
                    if (amep.Credential != null)
                    {
                        userName = amep.Credential.UserName;
                        domain = amep.Credential.Domain;
                        password = amep.Credential.Password;
                    }

                    // The agent fills policyInstanceID by reference, and it stays empty if the
                    // agent does not set it.
                    int status = agentImpl.ExecutePolicy(amep.PolicyID, amep.Parameters, userName, domain, password, ref policyInstanceID);

                    m_Logger.InfoFormat("Policy({0} execution result:{1}. Returned PolicyInstanceID:{2}", amep.PolicyID, status.ToString(), policyInstanceID);

                    // Any non-zero status becomes FAIL with that code, and the instance id is
                    // dropped.
                    if (status != 0)
                    {
                        return new AutomationManagerExecutionResult(AutomationManagerResult.Type.FAIL, status);
                    }
                }
                catch (Exception e)
                {
                    return new AutomationManagerExecutionResult(AutomationManagerResult.Type.FAIL, e);
                }
                // The success result carries the instance id and code 0.
                return new AutomationManagerExecutionResult(policyInstanceID);
            }
        }

        /// <summary>
        /// Logs the parameters that are passed in for debugging purposes.
        /// </summary>
        /// <param name="amep"></param>
        private void LogPassedInParameters(AMExecutionParameters amep)
        {
            m_Logger.InfoFormat("Passed IN Parameters to the Policy:");
            if (amep.Credential != null)
            {
                m_Logger.InfoFormat("    amep.Credential.UserName:{0}", amep.Credential.UserName);
                m_Logger.InfoFormat("    amep.Credential.Domain:{0}", amep.Credential.Domain);
                if (!string.IsNullOrEmpty(amep.Credential.Password))
                {
                    m_Logger.InfoFormat("   amep.Credential.Password", "********");
                }
            }
            else
            {
                m_Logger.InfoFormat("   No Credentials provided.");
            }
            m_Logger.InfoFormat("    amep.PolicyID:{0}", amep.PolicyID);
            m_Logger.InfoFormat("    amep.Parameters:{0}", amep.Parameters);
        }

        /// <summary>
        /// Passes the instance id straight to the agent without calling Initialize; any non-zero
        /// status becomes FAIL with code 1, so the agent's own value is not kept.
        /// </summary>
        public AutomationManagerExecutionResult Stop(String policyInstanceID)
        {
            lock (lockAccess)
            {
                int status;
                status = agentImpl.Stop(policyInstanceID, true);
                if (status != 0)
                {
                    return new AutomationManagerExecutionResult(AutomationManagerResult.Type.FAIL);
                }
                return new AutomationManagerExecutionResult(AutomationManagerResult.Type.SUCCESS);
            }
        }

        /// <summary>
        /// Clears initialized whatever status the agent reports, so the next Execute or
        /// IsPolicyRunning connects again.
        /// </summary>
        public AutomationManagerExecutionResult Shutdown()
        {
            lock (lockAccess)
            {
                int status;
                status = agentImpl.Shutdown();
                initialized = false;

                if (status != 0)
                {
                    return new AutomationManagerExecutionResult(AutomationManagerResult.Type.FAIL);
                }
                return new AutomationManagerExecutionResult(AutomationManagerResult.Type.SUCCESS);
            }
        }

        /// <summary>
        /// The agent's return code and the job status are separate: a non-zero return code gives
        /// FAIL with that code, otherwise the status from the out parameter is wrapped in a SUCCESS
        /// result.
        /// </summary>
        public AutomationManagerStatusResult GetStatus(String policyInstanceID)
        {
            lock (lockAccess)
            {
                try
                {

                    int status = -1;

                    int returnCode = agentImpl.GetPolicyInstanceStatus(policyInstanceID, out status);


                    if (returnCode != 0)
                    {
                        return new AutomationManagerStatusResult(AutomationManagerResult.Type.FAIL, returnCode);
                    }
                    return new AutomationManagerStatusResult(status);
                }
                catch (Exception e)
                {
                    return new AutomationManagerStatusResult(AutomationManagerResult.Type.FAIL, e);
                }
            }
        }

        /// <summary>
        /// Fetches the instance's output text, rewrites it, and appends it to
        /// AutomationManagerResult-&lt;id&gt; in the log folder, returning that file. A non-zero
        /// code or empty text gives FAIL with a "No output file generated." exception.
        /// </summary>
        public AutomationManagerLogResult GetLog(String policyInstanceID)
        {
            lock (lockAccess)
            {

                try
                {


                    String logString = string.Empty;

                    int returnCode = agentImpl.GetPolicyInstanceLog(policyInstanceID, ref logString);

                    if (returnCode != 0 || String.IsNullOrEmpty(logString))
                    {
                        return new AutomationManagerLogResult(AutomationManagerResult.Type.FAIL, new Exception("No output file generated."));
                    }
                    else
                    {
                        String pathToResult = logPath + "\\" + "AutomationManagerResult-" + policyInstanceID;

                        // Removes the literal text encoding="utf-16", so the stored text, which
                        // File.AppendAllText writes as UTF-8, no longer declares UTF-16; the next
                        // two replacements rename every occurrence of those words, not only
                        // element names.
                        logString = logString.Replace("encoding=\"utf-16\"", String.Empty);
                        logString = logString.Replace("ResultsOutput", "ConsoleOutput");
                        logString = logString.Replace("EndTime", "FinishTime");

                        // Appends rather than overwrites, so calling GetLog twice for the same id
                        // leaves the output in the file twice.
                        File.AppendAllText(pathToResult, logString);

                        return new AutomationManagerLogResult(new FileInfo(pathToResult));
                    }
                }
                catch (Exception e)
                {
                    return new AutomationManagerLogResult(AutomationManagerResult.Type.FAIL, e);
                }
            }
        }
    }

    /// <summary>
    /// Base result with a type, an integer code and an optional exception. The code is 0 only from
    /// the type-only constructor with SUCCESS, 1 from the exception constructor or a non-success
    /// type-only constructor, and the caller's value from the code constructor.
    /// </summary>
    public class AutomationManagerResult
    {
        public enum Type { SUCCESS, FAIL, UNKNOWN, BUSY };

        protected Type result = Type.UNKNOWN;
        protected Exception exceptionData;
        protected int returnCode;

        public AutomationManagerResult(Type type, Exception e)
        {
            this.result = type;
            this.exceptionData = e;
            this.returnCode = 1;
        }

        public AutomationManagerResult(Type type, int returnCode)
        {
            this.result = type;
            this.exceptionData = null;
            this.returnCode = returnCode;
        }

        public AutomationManagerResult(Type type)
        {
            this.result = type;
            this.exceptionData = null;
            if (type == Type.SUCCESS)
            {
                returnCode = 0;
            }
            else
            {
                returnCode = 1;
            }
        }

        /// <summary>
        /// True only for SUCCESS; FAIL, UNKNOWN and BUSY all count as failure.
        /// </summary>
        public Boolean IsSuccess()
        {
            if(result == Type.SUCCESS)
                return true;

            return false;
        }

      

        public int ReturnCode()
        {
            return this.returnCode;
        }

        /// <summary>
        /// Null unless the exception constructor was used.
        /// </summary>
        public Exception getException()
        {
            return this.exceptionData;
        }
    }

    /// <summary>
    /// Adds the instance id, which only the string constructor sets; every other constructor leaves
    /// GetPolicyInstanceID returning null.
    /// </summary>
    public class AutomationManagerExecutionResult : AutomationManagerResult
    {
        private String policyInstanceID;

        public String GetPolicyInstanceID()
        {
            return this.policyInstanceID;
        }
        public AutomationManagerExecutionResult(String piid)
            : base(Type.SUCCESS)
        {
            this.policyInstanceID = piid;
        }

        public AutomationManagerExecutionResult(Type type, int code)
            : base(type, code)
        {
           
        }

        public AutomationManagerExecutionResult(Type type, Exception e)
            : base (type, e)
        {
            
        }

        public AutomationManagerExecutionResult(Type type)
            : base(type)
        {
            
        }

        
    }
    
    /// <summary>
    /// Holds the raw job status from the agent; only the int constructor sets it, so failure
    /// results keep 0.
    /// </summary>
    public class AutomationManagerStatusResult : AutomationManagerResult
    {
        /// <summary>
        /// The enum values equal the agent's integers, so the mapping below keeps each known
        /// number.
        /// </summary>
        public enum AutomationManagerJobStatus { Done = 7, Reading = 4, Queued = 3, None = 2, Started = 5, Executing = 6 };

        private int status;

        /// <summary>
        /// Maps 2 to 7 to their members and every other value, such as 0 on a failure result or 9,
        /// to None.
        /// </summary>
        public AutomationManagerJobStatus GetStatus()
        {
            if (status == 2)
                return AutomationManagerJobStatus.None;
            else if (status == 3)
                return AutomationManagerJobStatus.Queued;
            else if (status == 4)
                return AutomationManagerJobStatus.Reading;
            else if (status == 5)
                return AutomationManagerJobStatus.Started;
            else if (status == 6)
                return AutomationManagerJobStatus.Executing;
            else if (status == 7)
                return AutomationManagerJobStatus.Done;
            else
                return AutomationManagerJobStatus.None;
        }
        public AutomationManagerStatusResult(int status)
            : base(Type.SUCCESS)
        {
            this.status = status;
        }

        public AutomationManagerStatusResult (Type type, Exception e)
            : base(type, e)
        {
            
        }

        public AutomationManagerStatusResult(Type type)
            : base(type)
        {
            
        }

        public AutomationManagerStatusResult(Type type, int code)
            : base(type, code)
        {
            
        }

        
    }

    /// <summary>
    /// Holder passed to Execute; the parameter string reaches the agent unchanged, and Credential
    /// may stay null.
    /// </summary>
    public class AMExecutionParameters
    {
        protected Credentials cred=null;

        public Credentials Credential
        {
            get
            {
                return cred;
            }

            set
            {
                cred = value;
            }
        }
        private String policyID;

        public String PolicyID
        {
            get { return policyID; }
            set { policyID = value; }
        }
        private String parameters;

        public String Parameters
        {
            get { return parameters; }
            set { parameters = value; }
        }

        public AMExecutionParameters()
            : base()
        {

        }
        /// <summary>
        /// Leaves Credential null, so the policy runs with no user, domain or password.
        /// </summary>
        public AMExecutionParameters(String _PolicyID, String _DecodedParameter)
            : base()
        {
            policyID = _PolicyID;
            parameters = _DecodedParameter;
        }

    }

    /// <summary>
    /// Snapshot of server and proxy settings read from the configuration singletons at
    /// construction; later configuration changes do not alter an existing snapshot.
    /// </summary>
    public class ConnectionData
    {
        private AgentLog logger;
        private String proxyString = String.Empty;
        private String proxyUser = String.Empty;
        private String proxyPwd = String.Empty;
        private String connectionString = String.Empty;

        public String ProxyString
        {
            get { return proxyString; }
        }

        public String ProxyUser
        {
            get { return proxyUser; }
        }

        public String ProxyPassword
        {
            get { return proxyPwd; }
        }

        public String ConnectionString
        {
            get { return connectionString; }
        }

        public ConnectionData(AgentLog logger)
        {
            this.logger = logger;
            // Format protocol:server:port always includes the port, unlike the string Initialize
            // builds, so a port change is detected even for 80 or 443.
            this.connectionString = ServerConfig.Instance.Protocol + ":" + ServerConfig.Instance.ServerIP + ":" + ServerConfig.Instance.Port;
            this.proxyString = ServerConfig.Instance.Proxy;
            this.proxyUser = CredentialsConfig.Instance.ProxyUserName;
            this.proxyPwd = CredentialsConfig.Instance.ProxyPassword;
        }

        /// <summary>
        /// An overload taking ConnectionData, not an override of Object.Equals, so only calls with
        /// a ConnectionData argument reach it. Fields are checked in order and the first difference
        /// returns false; the log lines treat this object as the new data, matching how
        /// IsConnectionDataSame calls it.
        /// </summary>
        public Boolean Equals(ConnectionData connectionDataIn)
        {
            if (ConnectionString != connectionDataIn.ConnectionString)
            {
                return false; //appliance changed.
            }
            //appliance remained same. check proxy
            logger.Info("ConnectionString is same. Checking proxy.");
            if (ProxyString != connectionDataIn.ProxyString)
            {
                logger.InfoFormat("ProxyString changed: New:{0}, Old:{1}", ProxyString, connectionDataIn.ProxyString);
                return false; //proxy string changed
            }
            if (ProxyUser != connectionDataIn.ProxyUser)
            {
                logger.InfoFormat("ProxyUser changed: New:{0}, Old:{1}", ProxyUser, connectionDataIn.ProxyUser);
                return false; // proxy user changed
            }
            // A password change is detected without being logged.
            if (ProxyPassword != connectionDataIn.ProxyPassword)
            {
                 return false;
            }

            return true; //everything remained same.
        }
    }

    /// <summary>
    /// Wraps the result file written by GetLog; GetLog on this class returns null for results built
    /// by the failure constructors.
    /// </summary>
    public class AutomationManagerLogResult : AutomationManagerResult
    {
        private FileInfo logFile;

        public FileInfo GetLog()
        {
            return logFile;
        }

        public AutomationManagerLogResult(FileInfo logFile )
            : base(Type.SUCCESS)
        {
            this.logFile = logFile;
        }

        public AutomationManagerLogResult(Type type, Exception e)
            : base(type, e)
        {

        }

        public AutomationManagerLogResult(Type type)
            : base(type)
        {

        }
    }

    /// <summary>
    /// Domain, user name and password for a policy run; every property can be changed after
    /// construction.
    /// </summary>
    public class Credentials
    {
        String domain;
        String userName;
        String password;

        public Credentials( String domain, String username, String pwd )
        {
            this.domain = domain;
            this.userName = username;
            this.password = pwd;
        }

        public Credentials(String domainAndusername, String pwd)
        {
            try
            {
                String[] domainAndUserNameArray = domainAndusername.Split('\\');
                this.domain = domainAndUserNameArray[0];
                this.userName = domainAndUserNameArray[1];
                this.password = pwd;
            }
            catch (Exception)
            {
                throw new ArgumentException("Failed to extract domain & user name.");
            }
           
        }

        public String Domain
        {
            get { return domain; }
            set { domain = value; }
        }

        public String UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        public String Password
        {
            get { return password; }
            set { password = value; }
        }
    }

    public class AutomationPolicyUtil
    {
        /// <summary>
        /// Full paths that include the hive name; IsPowerShelllInstalled hands them to
        /// RegistryUtil.GetRootKey to choose the root key.
        /// </summary>
        private static String POWERSHELL_INSTALLATION_HIVE = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Powershell\1";
        private static String POWERSHELL_INSTALLATION_KEYNAME = "Install";
        private static String POWERSHELL_INSTALLATION_KEYNAME_VALUE = "1";

        private static String POWERSHELL_VERSION_HIVE = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine";
        private static String POWERSHELL_VERSION_KEYNAME = "PowerShellVersion";
        /// <summary>
        /// Compared as exact text, so only "2.0" passes; a value such as "3.0" fails.
        /// </summary>
        private static String POWERSHELL_VERSION_KEYNAME_VALUE = "2.0";

        /// <summary>
        /// Checks the Full and then the Client .NET 4 key, each needing its "Install" value, named
        /// through the shared constant, to read as 1 without error. isFull is true only when the
        /// Full key passes, and if both fail the method returns false.
        /// </summary>
        public static Boolean IsDotNet4Installed(ref Boolean isFull)
        {
            //default to false
            isFull = false;
            Boolean isInstalled = false;
            
            String regError = String.Empty;
            uint flag = 0;
            //Check if Full Profile is installed
            flag = GetDWORDValue(Microsoft.Win32.Registry.LocalMachine,
                        @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", POWERSHELL_INSTALLATION_KEYNAME, out regError);
            if (String.IsNullOrEmpty(regError) && flag == 1)
            {
                isFull = true;
                isInstalled = true;
            }
            else
            {
                //Check if Client Profile is installed
                flag = GetDWORDValue(Microsoft.Win32.Registry.LocalMachine,
                        @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client", POWERSHELL_INSTALLATION_KEYNAME, out regError);
                if (String.IsNullOrEmpty(regError) && flag == 1)
                {
                    isFull = false; //explicitly stating
                    isInstalled = true;
                }                
            }

            return isInstalled;
        }

        /// <summary>
        /// This method reads a DWORD value from the Windows registry
        /// </summary>
        /// <param name="hiveKey">Hive for the key</param>
        /// <param name="strSubKey">Key path</param>
        /// <param name="dwValue">DWORD value to read</param>
        /// <param name="strRegError">Holds error message in case of an error</param>
        /// <returns>DWORD value stored in the key parameter. If an error occurs the return value is not valid</returns>
        public static uint
            GetDWORDValue(Microsoft.Win32.RegistryKey hiveKey, string strSubKey,
                string dwValue, out string strRegError)
        {
            // Returns 0 with strRegError set when the key or value is missing or reading fails;
            // strRegError stays null on success, so callers test it rather than the returned
            // number.
            object objValue = null;
            Microsoft.Win32.RegistryKey winRegKey = null;
            strRegError = null;
            uint valuetoreturn = 0;

            try
            {
                winRegKey = hiveKey.OpenSubKey(strSubKey);
                if (winRegKey == null)
                    strRegError = "Cannot open the specified sub-key";
                else
                {
                    objValue = winRegKey.GetValue(dwValue);
                    if (objValue == null)
                        strRegError = "Cannot open the specified value";
                    else
                        valuetoreturn = UInt32.Parse(objValue.ToString());
                }
            }
            catch (Exception e)
            {
                strRegError = e.Message;
            }
            finally
            {
                if (winRegKey != null)
                    winRegKey.Close();
                if (hiveKey != null)
                    hiveKey.Close();
            }
            return (valuetoreturn);
        }

        /// <summary>
        /// Returns true only if the Install value under the PowerShell 1 key is "1" and
        /// PowerShellVersion under its engine key is exactly "2.0". Every other outcome, exceptions
        /// included, returns false and logs when a logger is given and the level is enabled; the
        /// logger may be null.
        /// </summary>
        public static Boolean IsPowerShelllInstalled(AgentLog automationMngLogger)
        {
            try
            {
                String powershellInstallationHive = POWERSHELL_INSTALLATION_HIVE;
                // GetRootKey receives the full path by reference, and whatever path it leaves is
                // opened under the root key it returns.
                Microsoft.Win32.RegistryKey hive = RegistryUtil.GetRootKey(ref powershellInstallationHive);
                Microsoft.Win32.RegistryKey registryKey = hive.OpenSubKey(powershellInstallationHive);
                object installFlag = null;

                // A missing key leaves installFlag null, which leads to the not-installed branch.
                if (registryKey != null)
                {
                    installFlag = registryKey.GetValue(POWERSHELL_INSTALLATION_KEYNAME);
                }

                if (installFlag != null && installFlag.ToString() == POWERSHELL_INSTALLATION_KEYNAME_VALUE)
                {
                    if (automationMngLogger != null && automationMngLogger.IsInfoEnabled)
                    {
                        automationMngLogger.Info("Powershell is installed going to check which version it is.");
                    }

                    String powershellVersionHive = POWERSHELL_VERSION_HIVE;
                    Microsoft.Win32.RegistryKey hive2 = RegistryUtil.GetRootKey(ref powershellVersionHive);
                    Microsoft.Win32.RegistryKey registryKey2 = hive2.OpenSubKey(powershellVersionHive);
                    // If the engine key is missing, the resulting exception is caught below and
                    // the method returns false.
                    object versionFlag = registryKey2.GetValue(POWERSHELL_VERSION_KEYNAME);
                    if (versionFlag != null && versionFlag.ToString() == POWERSHELL_VERSION_KEYNAME_VALUE)
                    {
                        if (automationMngLogger != null && automationMngLogger.IsInfoEnabled)
                        {
                            automationMngLogger.InfoFormat("Detected PowerShell version: {0}. Automation manager task will be executed.", versionFlag.ToString());
                        }
                        return true;
                    }
                    else
                    {
                        if (automationMngLogger != null && automationMngLogger.IsErrorEnabled)
                        {
                            automationMngLogger.Error(" *** ERROR Detected PowerShell version: {0}. Automation manager task will NOT be executed, because it requires PowerShell 2.0 to be installed.");
                        }
                    }
                }
                else
                {
                    if (automationMngLogger != null && automationMngLogger.IsErrorEnabled)
                    {
                        automationMngLogger.Error(" *** ERROR Did not detect PowerShell 2.0 to be installed on the local machine. Automation manager task will NOT be executed, because it requires PowerShell 2.0 to be installed.");
                    }
                }
            }
            catch (Exception e)
            {
                if (automationMngLogger != null && automationMngLogger.IsErrorEnabled)
                {
                    automationMngLogger.ErrorFormat(" *** ERROR: Failed to check 32 bit registry to see if Powershell  2.0 is installed. {0}", e.Message);
                }
            }
            return false;
        }
    }
}
