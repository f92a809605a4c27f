// Stand-in for WMI (System.Management.ManagementPath): the server and namespace a scope points at.
namespace System.Management
{
    public class ManagementPath
    {
        private string _server = string.Empty;
        private string _namespacePath = string.Empty;

        public ManagementPath()
        {
        }

        /// <summary>
        /// "." (this machine) when none was given.
        /// </summary>
        public string Server
        {
            get { return string.IsNullOrEmpty(_server) ? "." : _server; }
            set { _server = value ?? string.Empty; }
        }

        public string NamespacePath
        {
            get { return _namespacePath; }
            set { _namespacePath = value ?? string.Empty; }
        }

        public override string ToString()
        {
            return @"\\" + Server + @"\" + NamespacePath;
        }
    }
}
