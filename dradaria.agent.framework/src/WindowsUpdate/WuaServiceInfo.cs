namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// Name, version and state of the Windows Update service, for the start-up trace.
    /// </summary>
    public class WuaServiceInfo
    {
        public string DisplayName;
        public string Version;
        public string Status;
    }
}
