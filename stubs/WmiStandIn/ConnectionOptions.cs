// Stand-in for WMI (System.Management.ConnectionOptions): how a scope connects.
namespace System.Management
{
    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }

        public ManagementNamedValueCollection Context { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
