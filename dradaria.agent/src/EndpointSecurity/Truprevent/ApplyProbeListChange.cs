using System.Collections.Generic;
using dradaria.agent.framework.Communication.APC;

namespace EndpointSecurity.Truprevent
{
    /// <summary>
    /// Hands the probes of the appliance configuration to the endpoint security product, which
    /// downloads its updates from them.
    /// </summary>
    public static class ApplyProbeListChange
    {
        public static void set(ProbeRepositoryEndpoint[] endpoints)
        {
            List<string> probes = new List<string>();
            foreach (ProbeRepositoryEndpoint endpoint in endpoints ?? new ProbeRepositoryEndpoint[0])
            {
                if (endpoint != null && !string.IsNullOrEmpty(endpoint.Host))
                {
                    probes.Add(endpoint.Host + ":" + endpoint.Port);
                }
            }
            AV1Config.Instance.ProbeList = string.Join(",", probes.ToArray());
            AV1Config.Instance.Save();
        }
    }
}
