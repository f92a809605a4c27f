// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
namespace WUApiLib
{
    /// <summary>
    /// Answers version questions from the catalog's AgentVersion attribute.
    /// </summary>
    public class WindowsUpdateAgentInfo
    {
        /// <summary>
        /// varInfoIdentifier: "ProductVersionString", "ApiMajorVersion" or "ApiMinorVersion".
        /// </summary>
        public object GetInfo(object varInfoIdentifier)
        {
            string version;
            lock (UpdateCatalog.Sync)
            {
                version = UpdateCatalog.Current.AgentVersion;
            }
            string[] parts = version.Split('.');
            switch (varInfoIdentifier as string)
            {
                case "ApiMajorVersion":
                    return int.Parse(parts[0]);
                case "ApiMinorVersion":
                    return parts.Length > 1 ? int.Parse(parts[1]) : 0;
                default:
                    return version;
            }
        }
    }
}
