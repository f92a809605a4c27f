/*
 * Wraps a System.Management scope aimed at one host and namespace. It connects first under the
 * process's own identity and falls back to stored credentials only when access is denied. Every
 * constructor funnels into SetDefaults, which normalizes the namespace, stores trimmed
 * credentials, builds a fresh path and then routes the host through HostName. Connect builds the
 * options, optionally forcing the 64-bit provider, and hands failures to
 * ProcessWMIConnectionException. That method either asks for a credential retry or logs and throws
 * a framework exception carrying a delimited message code. The setters keep the host and namespace
 * fields in step with the scope path.
 */
using System;
using System.Management;
using log4net;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;
using System.Runtime.InteropServices;
using System.Text;
using System.Security;

namespace dradaria.agent.framework.wmi.common
{
    public class WMIConnection
    {
        /// <summary>
        /// Field initializers run before this body, so the values passed here are "localhost",
        /// root\cimv2 and null credentials, with the 64-bit context off.
        /// </summary>
        public WMIConnection()
        {
            SetDefaults(m_hostName, m_targetNamespace, m_userName, m_password, false);
        }
        /// <summary>
        /// Uses the same defaults as the parameterless constructor, and TryX64 decides whether
        /// BuildConnectionOptions adds the 64-bit provider context on every connection attempt.
        /// </summary>
        public WMIConnection(bool TryX64)
        {
            SetDefaults(m_hostName, m_targetNamespace, m_userName, m_password, TryX64);
        }

        public WMIConnection(string hostName, string targetNamespace)
        {
            SetDefaults(hostName, targetNamespace, m_userName, m_password, false);
        }
        public WMIConnection(string hostName, string targetNamespace, bool TryX64)
        {
            SetDefaults(hostName, targetNamespace, m_userName, m_password, TryX64);
        }

        /// <summary>
        /// Credentials given here are used only on the retry after an access denial, because the
        /// first Connect attempt is made without them.
        /// </summary>
        public WMIConnection(string hostName, string targetNamespace, string userName, string password)
        {
            SetDefaults(hostName, targetNamespace, userName, password, false);
        }

        public WMIConnection(string hostName, string targetNamespace, string userName, string password, bool TryX64)
        {
            SetDefaults(hostName, targetNamespace, userName, password, TryX64);
        }


        /// <summary>
        /// Disconnect here only swaps the scope path, and the password on the scope options is
        /// cleared without disposing anything.
        /// </summary>
        ~WMIConnection()
        {
            // Do NOT try to dispose the scope: the disposal will result in a form of COM exception to be
            // thrown by the framework. It is just not safe to dispose, instead just let the scope to be 
            // destroyed so that the assciated AppDomain will be released too.
            try
            {
                Disconnect();

                if (m_wmiScope != null &&
                    m_wmiScope.Options != null)
                {
                    // Make sure the stored password is no longer available
                    // but do not try to dispose the ManagementScope since it will
                    // surface an exception indicating the scope has been destroyed
                    m_wmiScope.Options.Password = null;
                }
            }
            catch (Exception)
            {
                // Just ignore it. Can't do anything to handle it.
            }
        }


        /// <summary>
        /// Builds options without credentials, so a connection made with them runs under the
        /// caller's own identity, and EnablePrivileges comes from m_isPrivilegeEnabled, which is
        /// true by default.
        /// </summary>
        private ConnectionOptions BuildConnectionOptions()
        {
            ConnectionOptions options = new ConnectionOptions();
            options.EnablePrivileges = m_isPrivilegeEnabled;

            if (tryX64)
            {
                // You can force the parameters of the x64 connection this way. NOTE: increases the time taken to connect - by a lot (because it is running as two services, it tries to connect
                // to both WMI32 and the 64bit WMI.
                ManagementNamedValueCollection c = new ManagementNamedValueCollection();
                // Asks WMI for the 64-bit provider, and __RequiredArchitecture set to true makes
                // that choice binding rather than a preference.
                c.Add("__ProviderArchitecture", 64);
                c.Add("__RequiredArchitecture", true);
                options.Context = c;
            }

            return options;
        }


        /// <summary>
        /// Returns null unless both UserName and Password are set, and because their setters turn
        /// blank values into null, a whitespace-only password also means no retry. Otherwise it
        /// reuses BuildConnectionOptions, so the privilege and 64-bit settings match the first
        /// attempt.
        /// </summary>
        private ConnectionOptions BuildConnectionOptionsWithCredentials()
        {
            ConnectionOptions options = null;

            if (UserName != null && Password != null)
            {
                options = BuildConnectionOptions();
                options.Username = UserName;
                options.Password = Password;
            }

            return options;
        }

        private void SetDefaults(string hostName, string targetNamespace, string userName, string password, bool TryX64)
        {
            // A null namespace becomes empty here, before it reaches the path.
            m_targetNamespace = (targetNamespace == null) ? string.Empty : targetNamespace;

            UserName = userName;
            Password = password;

            tryX64 = TryX64;

            // A fresh path is assigned first, so HostName sets its server on that path.
            m_wmiScope.Path = new ManagementPath();
            m_wmiScope.Path.NamespacePath = m_targetNamespace;

            // The setter writes the server onto the path just created, mapping any name that
            // Utility.IsLocalHost accepts to 127.0.0.1.
            HostName = hostName;
        }

        public void Disconnect()
        {
            if (m_wmiScope != null)
            {
                // Assigning a new ManagementPath makes the scope drop its current connection, so
                // IsConnected turns false. The saved path is then put back, so host and namespace
                // stay the same and the next Connect opens a fresh connection.
                ManagementPath path = m_wmiScope.Path;
                m_wmiScope.Path = new ManagementPath();

                // Back up and reinstate the scope path
                m_wmiScope.Path = path;
            }
        }


        /// <summary>
        /// Returns true only for an UnauthorizedAccessException or a ManagementException with
        /// AccessDenied, meaning retry with credentials. Every other case logs and throws, so it
        /// never returns false.
        /// </summary>
        private bool ProcessWMIConnectionException( Exception ex )
        {
            StringBuilder sb = new StringBuilder();

            if( ex is System.UnauthorizedAccessException )
            {
                return true;
            }
            else if( ex is COMException )
            {
                // The following will catche all type of exceptions (qualified like 
                // NotSupportedException, InvalidPermissionsException(which is in fact AccessDeniedException), and OtherExceptions) in terms of what our framework cares about.
                // thus there is only one COMException to catch
                // the reason the use of one rather than multiple try-catch blocks is that it generates much faster code.
                if ( Logger.IsErrorEnabled )
                {
                    Logger.Error( "WMIConnection:Connect: COMException", ex );
                }

                sb.Remove( 0, sb.Length );
                // Get_Exception_String wraps the code as |||||AG_ERR_WMIREG_002|||||, so
                // NLocalMsg.Convert_String can later swap it for the resource text. Host,
                // namespace and the user name from the current options follow it.
                sb.AppendFormat( NLocalMsg.Get_Exception_String( "AG_ERR_WMIREG_002", 3 ) + ": {0}, Namespace = {1}, UserName ={2}", m_hostName, m_targetNamespace, m_wmiScope.Options.Username );

                throw new WMIUnreachableException( sb.ToString() );
            }
            else if( ex is ManagementException )
            {
                ManagementException io_exception = ex as ManagementException;
                ManagementStatus errorCode = io_exception.ErrorCode;

                switch( errorCode )
                {
                    // Access denial is not logged here, because the caller decides whether there
                    // are credentials to retry with.
                    case ManagementStatus.AccessDenied:
                        return true;
                    case ManagementStatus.InvalidNamespace:
                        if( Logger.IsErrorEnabled )
                        {
                            Logger.Error( "WMIConnection:Connect: ManagementException", ex );
                        }

                        sb.Remove( 0, sb.Length );
                        sb.AppendFormat( NLocalMsg.Get_Exception_String( "AG_ERR_WMIREG_003", 3 ) + "Host = {0}, Namespace = {1}", m_hostName, m_targetNamespace );
                        // A bad namespace is reported as a parameter problem rather than as an
                        // unreachable host, so callers can tell the two apart.
                        throw new InvalidParameterException( sb.ToString() );
                    default:
                        // It's normal Management Exception
                        if( Logger.IsErrorEnabled )
                        {
                            Logger.Error( "WMIConnection:Connect: ManagementException", ex );
                        }

                        sb.Remove( 0, sb.Length );
                        // Every other management status code is reported as an unreachable host
                        // with code 004.
                        sb.AppendFormat( NLocalMsg.Get_Exception_String( "AG_ERR_WMIREG_004", 3 ) + "= {0}, Namespace = {1}", m_hostName, m_targetNamespace );
                        throw new WMIUnreachableException( sb.ToString() );
                }
            }
            else
            {
                // Other exceptions
                if( Logger.IsErrorEnabled )
                {
                    Logger.Error( "WMIConnection:Connect: Exception", ex );
                }

                sb.Remove( 0, sb.Length );
                // Any other exception type gets the same code 004 and exception type as the
                // ManagementException default branch.
                sb.AppendFormat( NLocalMsg.Get_Exception_String( "AG_ERR_WMIREG_004", 3 ) + "= {0}, Namespace = {1}", m_hostName, m_targetNamespace );

                throw new WMIUnreachableException( sb.ToString() );
            }
        }


        /// <summary>
        /// Tries once with the current identity and then, only after access denial, once more with
        /// the stored credentials. A second access denial is logged and swallowed, so callers must
        /// check IsConnected afterwards.
        /// </summary>
        public void Connect()
        {
            // If connected already, no need to connect
            if( m_wmiScope.IsConnected )
            {
                return;
            }

            bool retryWithCredentials = false;
            if( Logger.IsDebugEnabled )
            {
                Logger.DebugFormat( "WMIConnection:Connect. Host = {0}, Namespace = {1}", m_hostName, m_targetNamespace );
            }

            try
            {
                // When options exist, the old password is cleared before they are replaced by
                // credential-free ones, so credentials from an earlier retry are not reused on
                // this attempt.
                if( m_wmiScope.Options != null )
                {
                    m_wmiScope.Options.Password = null;
                    m_wmiScope.Options = BuildConnectionOptions();
                }

                m_wmiScope.Connect();
            }
            catch( Exception ex )
            {
                // Any failure other than access denial throws out of Connect here, so reaching the
                // next check means success or access denial.
                retryWithCredentials = ProcessWMIConnectionException( ex );
            }

            if( retryWithCredentials )
            {
                // Clears the password left on the first attempt's options before the credential
                // options are swapped in.
                if( m_wmiScope.Options != null )
                {
                    m_wmiScope.Options.Password = null;
                }
                ConnectionOptions cOption = BuildConnectionOptionsWithCredentials();
                if( cOption != null )
                {
                    if( Logger.IsInfoEnabled )
                    {
                        Logger.InfoFormat( "WMIConnection:Connect: retrying with credentials: uid:{0}", cOption.Username );
                    }
                    try
                    {
                        m_wmiScope.Options = cOption;
                        m_wmiScope.Connect();
                    }
                    catch( Exception ex )
                    {
                        // True means access was denied again, which is only logged, and Connect
                        // returns unconnected. Any other failure is rethrown as a framework
                        // exception.
                        if( ProcessWMIConnectionException( ex ) )
                        {
                            // In case we catch another Unauthorized access exception, we just let the exception go. 
                            // It is 'managed'
                            if( Logger.IsInfoEnabled )
                            {
                                Logger.InfoFormat( "WMIConnection:Connect: failed with credentials: uid:{0}", cOption.Username );
                            }
                        }
                    }
                }
                else
                {
                    if( Logger.IsInfoEnabled )
                    {
                        Logger.InfoFormat( "WMIConnection:Connect: connect failed: no credentials to try" );
                    }
                }
            }
        }


        /// <summary>
        /// Unlike SetDefaults, this reuses the current path and changes only its server and
        /// namespace. A null namespace is normalized to empty as in the constructors.
        /// </summary>
        public void SetTarget(string hostName, string targetNamespace)
        {
            HostName = hostName;
            m_targetNamespace = (targetNamespace == null) ? string.Empty : targetNamespace;
            m_wmiScope.Path.NamespacePath = m_targetNamespace;
        }


        /// <summary>
        /// Reflects the scope's own state, which Disconnect and path replacement reset.
        /// </summary>
        public bool IsConnected()
        {
            return m_wmiScope.IsConnected;
        }

        /// <summary>
        /// Writes straight to the scope path without updating m_targetNamespace, so TargetNamespace
        /// can then differ from this value. The compare skips the write when the value is
        /// unchanged.
        /// </summary>
        public string NamespacePath
        {
            get
            {
                return m_wmiScope.Path.NamespacePath;
            }
            set
            {
                if (string.Compare(value,m_wmiScope.Path.NamespacePath) != 0)
                {
                    m_wmiScope.Path.NamespacePath = value;
                }
            }
        }
        
        /// <summary>
        /// Returns the live scope, so queries built on it share this connection and its options.
        /// </summary>
        public ManagementScope WMIScope
        {
            get
            {
                return m_wmiScope;
            }
        }
        
        public string HostName
        {
            get
            {
                return m_hostName;
            }
            set
            {
                m_hostName = (value == null) ? string.Empty : value;
                
                if( Utility.IsLocalHost( m_hostName ) )
                {
                    m_wmiScope.Path.Server = "127.0.0.1";
                    if( Logger.IsDebugEnabled )
                    {
                        Logger.DebugFormat( "Hostname/TargetName '{0}' is set to '127.0.0.1'", m_hostName );
                    }
                }
                else
                {
                    m_wmiScope.Path.Server = m_hostName;
                }
            }
        }
        
        public string TargetNamespace
        {
            get
            {
                return m_targetNamespace;
            }
            set
            {
                // Keeps the field and the scope path in step, storing null as empty.
                m_targetNamespace = (value == null) ? string.Empty : value;
                m_wmiScope.Path.NamespacePath = m_targetNamespace;
            }
        }


        public string UserName
        {
            get
            {
                return m_userName;
            }
            set
            {
                // Trims the name and turns an empty or blank result into null. For example, "
                // admin " becomes "admin" and "   " becomes null, which makes
                // BuildConnectionOptionsWithCredentials return null.
                m_userName = value;

                if (m_userName != null)                        
                {
                    m_userName = m_userName.Trim();   
    
                    if (string.IsNullOrEmpty(m_userName))
                    {
                        m_userName = null;            
                    }
                }
            }
        }


        public string Password
        {
            get
            {
                return m_password;
            }
            set
            {
                // Trimmed like the user name, so leading or trailing spaces are removed from the
                // password itself, and a blank password counts as none.
                m_password = value;

                if (m_password != null)                        
                {
                    m_password = m_password.Trim();   
    
                    if (string.IsNullOrEmpty(m_password))
                    {
                        m_password = null; 
                    }
                }
            }
        }


        /// <summary>
        /// One static logger is shared by all instances.
        /// </summary>
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(WMIConnection)));

        private string m_userName;
        private string m_password;
        private string m_hostName = "localhost";
        private string m_targetNamespace = @"root\cimv2";
        private TimeSpan m_timeout = new TimeSpan(0, 2, 0);
        /// <summary>
        /// Each instance owns one scope. SetDefaults replaces its path, and the HostName and
        /// TargetNamespace setters write server and namespace into that path.
        /// </summary>
        private ManagementScope m_wmiScope = new ManagementScope();

        // Read section [Windows Management Instrumentation:Enabling Privileges]
        // More information can be found here:
        // http://msdn2.microsoft.com/en-us/library/system.management.connectionOptions.enableprivileges.aspx
        private bool m_isPrivilegeEnabled = true;

        /// <summary>
        /// Set in SetDefaults and read by BuildConnectionOptions on every connection attempt.
        /// </summary>
        private bool tryX64;
    }
}
