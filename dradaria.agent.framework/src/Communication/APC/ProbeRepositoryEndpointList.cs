using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.Communication.APC
{
    /// <summary>
    /// The probes configured for this agent, in order of preference: the first entry is the
    /// current endpoint. Saved as part of the appliance configuration.
    /// </summary>
    [Serializable]
    public class ProbeRepositoryEndpointList
    {
        public List<ProbeRepositoryEndpoint> Endpoints = new List<ProbeRepositoryEndpoint>();

        [NonSerialized]
        private object listLock;

        private object ListLock
        {
            get
            {
                if (listLock == null)
                {
                    System.Threading.Interlocked.CompareExchange(ref listLock, new object(), null);
                }
                return listLock;
            }
        }

        public int Count
        {
            get { lock (ListLock) { return Endpoints.Count; } }
        }

        /// <summary>
        /// The preferred endpoint, or null when no probe is configured.
        /// </summary>
        public ProbeRepositoryEndpoint CurrentEndpoint
        {
            get { lock (ListLock) { return Endpoints.Count > 0 ? Endpoints[0] : null; } }
        }

        /// <summary>
        /// Moves the endpoint to the front of the list; an endpoint not in the list is ignored.
        /// </summary>
        public void SetCurrentEndpoint(ProbeRepositoryEndpoint endpoint)
        {
            lock (ListLock)
            {
                int index = Endpoints.IndexOf(endpoint);
                if (index > 0)
                {
                    ProbeRepositoryEndpoint current = Endpoints[index];
                    Endpoints.RemoveAt(index);
                    Endpoints.Insert(0, current);
                }
            }
        }

        /// <summary>
        /// The endpoint after the given one, wrapping round to the first; null when the list is
        /// empty. An endpoint not in the list gives the first one.
        /// </summary>
        public ProbeRepositoryEndpoint GetNextEndpoint(ProbeRepositoryEndpoint endpoint)
        {
            lock (ListLock)
            {
                if (Endpoints.Count == 0)
                {
                    return null;
                }
                int index = Endpoints.IndexOf(endpoint);
                return Endpoints[(index + 1) % Endpoints.Count];
            }
        }

        public ProbeRepositoryEndpoint[] ToArray()
        {
            lock (ListLock)
            {
                return Endpoints.ToArray();
            }
        }

        /// <summary>
        /// Replaces the probes with the server's list. Probes that stay keep their place in the
        /// preference order and take the new key; new probes are appended. Returns true when the
        /// set of probes or a key changed.
        /// </summary>
        public bool SetRange(List<ProbeRepositoryEndpoint> endpoints)
        {
            lock (ListLock)
            {
                List<ProbeRepositoryEndpoint> result = new List<ProbeRepositoryEndpoint>();
                bool changed = false;
                foreach (ProbeRepositoryEndpoint existing in Endpoints)
                {
                    int index = endpoints.IndexOf(existing);
                    if (index < 0)
                    {
                        changed = true;
                        continue;
                    }
                    if (!string.Equals(existing.AuthenticationKey, endpoints[index].AuthenticationKey))
                    {
                        changed = true;
                    }
                    result.Add(endpoints[index]);
                }
                foreach (ProbeRepositoryEndpoint endpoint in endpoints)
                {
                    if (!result.Contains(endpoint))
                    {
                        result.Add(endpoint);
                        changed = true;
                    }
                }
                Endpoints = result;
                return changed;
            }
        }
    }
}
