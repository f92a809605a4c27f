using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.Communication.APC
{
    /// <summary>
    /// Collects the version each probe reports in the server's probe list and stores them in the
    /// appliance configuration (ApplianceConfig.ProbeVersions), where downloads look them up.
    /// </summary>
    public class ProbeVersionList
    {
        private readonly List<HostVersionPair<string, string>> probes = new List<HostVersionPair<string, string>>();

        /// <summary>
        /// A host given twice keeps the last version.
        /// </summary>
        public void Add(string host, Version version)
        {
            probes.RemoveAll(p => string.Equals(p.Host, host, StringComparison.OrdinalIgnoreCase));
            probes.Add(new HostVersionPair<string, string>(host, version.ToString()));
        }

        /// <summary>
        /// Replaces the stored probe versions with this list; the caller saves the configuration.
        /// </summary>
        public void UpdateConfig()
        {
            ApplianceConfig.Instance.ProbeVersions = new List<HostVersionPair<string, string>>(probes);
        }

        /// <summary>
        /// The stored version of the probe on this host, or null when it is unknown or unreadable.
        /// </summary>
        public static Version GetVersionFromConfig(string host)
        {
            List<HostVersionPair<string, string>> stored = ApplianceConfig.Instance.ProbeVersions;
            if (stored == null)
            {
                return null;
            }
            foreach (HostVersionPair<string, string> probe in stored.ToArray())
            {
                Version version;
                if (string.Equals(probe.Host, host, StringComparison.OrdinalIgnoreCase) && Version.TryParse(probe.Version, out version))
                {
                    return version;
                }
            }
            return null;
        }
    }
}
