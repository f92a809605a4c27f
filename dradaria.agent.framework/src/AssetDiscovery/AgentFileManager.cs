using System.IO;

using dradaria.agent.framework.util;

namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Full paths of the data files the agent keeps between runs, all in the agent's cache folder.
    /// </summary>
    public static class AgentFileManager
    {
        /// <summary>
        /// The updates found by the last Windows Update scan.
        /// </summary>
        public static readonly string FILENAME_WSUSSERVICESCAN = Path.Combine(Utility.GetCacheFolder(), "WsusServiceScan.xml");

        /// <summary>
        /// The updates last sent to the server with the asset discovery.
        /// </summary>
        public static readonly string FILENAME_WSUSASSETDISCOVERY = Path.Combine(Utility.GetCacheFolder(), "WsusAssetDiscovery.xml");
    }
}
