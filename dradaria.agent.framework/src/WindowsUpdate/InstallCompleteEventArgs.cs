using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// Raised by MonitorManager when updates were installed: their titles and whether a reboot
    /// is needed.
    /// </summary>
    public class InstallCompleteEventArgs : EventArgs
    {
        public InstallCompleteEventArgs(List<string> installedUpdates, bool reboot)
        {
            InstalledUpdates = installedUpdates;
            Reboot = reboot;
        }

        public List<string> InstalledUpdates { get; private set; }

        public bool Reboot { get; private set; }
    }
}
