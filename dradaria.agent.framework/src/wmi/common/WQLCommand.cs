using System;
using System.Management;

namespace dradaria.agent.framework.wmi.common
{
    /// <summary>
    /// Runs WQL queries over a WMIConnection, connecting it first when it is not connected yet.
    /// </summary>
    public class WQLCommand
    {
        private WMIConnection m_wmiConnection;

        public WQLCommand(WMIConnection wmiConnection)
        {
            if (wmiConnection == null)
            {
                throw new ArgumentNullException("wmiConnection");
            }
            m_wmiConnection = wmiConnection;
        }

        /// <summary>
        /// Executes the query in the connection's scope. Connection failures surface as the agent
        /// exceptions WMIConnection.Connect throws; query failures as ManagementException.
        /// </summary>
        /// <param name="query">WQL text, e.g. "select Name from Win32_OperatingSystem"</param>
        /// <returns>The matching instances; the caller disposes the collection</returns>
        public ManagementObjectCollection ExecuteWQL(string query)
        {
            if (!m_wmiConnection.IsConnected())
            {
                m_wmiConnection.Connect();
            }

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(m_wmiConnection.WMIScope, new ObjectQuery(query)))
            {
                return searcher.Get();
            }
        }
    }
}
