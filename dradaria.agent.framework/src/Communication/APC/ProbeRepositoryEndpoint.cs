using System;

namespace dradaria.agent.framework.Communication.APC
{
    /// <summary>
    /// Address of a probe that serves the repository over .NET remoting, with the pre-shared key
    /// the probe checks on every call.
    /// </summary>
    [Serializable]
    public class ProbeRepositoryEndpoint
    {
        public string Host;
        public int Port;
        public string AuthenticationKey;

        /// <summary>
        /// Endpoints are the same probe when host and port match; the key may change over time.
        /// </summary>
        public override bool Equals(object obj)
        {
            ProbeRepositoryEndpoint other = obj as ProbeRepositoryEndpoint;
            return other != null && other.Port == Port && string.Equals(other.Host, Host, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return (Host == null ? 0 : Host.ToLowerInvariant().GetHashCode()) ^ Port;
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", Host, Port);
        }
    }
}
