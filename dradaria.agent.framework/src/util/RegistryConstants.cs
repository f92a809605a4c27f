namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Registry keys of the agent's own settings, under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static class RegistryConstants
    {
        /// <summary>
        /// Holds the value AsigraDLL: the path of the DS-Client API library the backup discovery
        /// loads.
        /// </summary>
        public const string ASIGRA_DLL_REGISTRY_KEY = @"SOFTWARE\dradaria\agent\BackupDiscovery";
    }
}
