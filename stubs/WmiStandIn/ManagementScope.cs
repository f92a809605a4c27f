// Stand-in for WMI (System.Management.ManagementScope): a connection to a WMI namespace. This
// machine's live state is served for root\cimv2 on the local host only.
using System.Runtime.InteropServices;

namespace System.Management
{
    public class ManagementScope
    {
        private const string DEFAULT_NAMESPACE = @"root\cimv2";

        private ManagementPath _path = new ManagementPath();
        private ConnectionOptions _options = new ConnectionOptions();
        private bool _isConnected;

        public ManagementScope()
        {
        }

        /// <summary>
        /// Setting a path drops the connection; the next Connect or query connects to the new target.
        /// </summary>
        public ManagementPath Path
        {
            get { return _path; }
            set
            {
                _path = value ?? new ManagementPath();
                _isConnected = false;
            }
        }

        public ConnectionOptions Options
        {
            get { return _options; }
            set
            {
                _options = value ?? new ConnectionOptions();
                _isConnected = false;
            }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
        }

        /// <summary>
        /// Checks the target the way WMI does: a remote server is unreachable, credentials are
        /// refused for a local connection, only root\cimv2 exists, and a required 64-bit provider
        /// needs a 64-bit system.
        /// </summary>
        public void Connect()
        {
            if (!IsLocalServer(_path.Server))
            {
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
            }
            if (!string.IsNullOrEmpty(_options.Username))
            {
                throw new ManagementException(ManagementStatus.LocalCredentials, "User credentials cannot be used for local connections");
            }
            string ns = _path.NamespacePath.Trim().Replace('/', '\\').TrimStart('\\');
            if (ns.Length > 0 && !string.Equals(ns, DEFAULT_NAMESPACE, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace");
            }
            if (_options.Context != null &&
                Convert.ToInt32(_options.Context["__ProviderArchitecture"] ?? 0) == 64 &&
                Convert.ToBoolean(_options.Context["__RequiredArchitecture"] ?? false) &&
                !Environment.Is64BitOperatingSystem)
            {
                throw new ManagementException(ManagementStatus.NotSupported, "Not supported");
            }
            _isConnected = true;
        }

        private static bool IsLocalServer(string server)
        {
            return server == "." ||
                   string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase) ||
                   server == "127.0.0.1" || server == "::1" ||
                   string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
