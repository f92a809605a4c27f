using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using WUApiLib;

namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// Watches the update history for installs made by anyone (the agent, the user or the update
    /// service itself). After an install, InstalledUpdates is set so the next request searches
    /// again, RebootAfterLastInstall tells whether a reboot is pending, and InstallComplete is raised.
    /// </summary>
    public class MonitorManager
    {
        private const int PollIntervalMs = 60 * 1000;

        private readonly AgentLog _logger = AgentLog.GetLogger(AgentLog.LoggerType.WindowsUpdate);
        private volatile bool _installedUpdates;
        private volatile bool _rebootAfterLastInstall;

        public event EventHandler<InstallCompleteEventArgs> InstallComplete;

        /// <summary>
        /// Set when updates were installed since the last search; the search resets it.
        /// </summary>
        public bool InstalledUpdates
        {
            get { return _installedUpdates; }
            set { _installedUpdates = value; }
        }

        public bool RebootAfterLastInstall
        {
            get { return _rebootAfterLastInstall; }
        }

        /// <summary>
        /// The monitor loop; it runs for the life of the process. The first pass only takes the
        /// current history count as the starting point.
        /// </summary>
        public void StartMonitoring()
        {
            int lastCount = -1;
            while (true)
            {
                try
                {
                    var session = new UpdateSession();
                    IUpdateSearcher searcher = session.CreateUpdateSearcher();
                    _rebootAfterLastInstall = session.CreateUpdateInstaller().RebootRequiredBeforeInstallation;

                    int count = searcher.GetTotalHistoryCount();
                    if (lastCount >= 0 && count > lastCount)
                    {
                        OnNewHistory(searcher.QueryHistory(0, count - lastCount));
                    }
                    lastCount = count;
                }
                catch (COMException e)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("MM::StartMonitoring => {0}", PatchErrorCode.ErrorHandler.ErrorLookup(e));
                    }
                }
                catch (Exception e)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("MM::StartMonitoring => {0}", e);
                    }
                }

                Thread.Sleep(PollIntervalMs);
            }
        }

        /// <summary>
        /// The history is newest first, so the new entries are the first ones. Only successful
        /// installs count.
        /// </summary>
        private void OnNewHistory(IUpdateHistoryEntryCollection entries)
        {
            var installed = new List<string>();
            foreach (IUpdateHistoryEntry entry in entries)
            {
                if (entry.ResultCode == OperationResultCode.orcSucceeded ||
                    entry.ResultCode == OperationResultCode.orcSucceededWithErrors)
                {
                    installed.Add(entry.Title);
                }
            }

            if (installed.Count == 0)
            {
                return;
            }

            _installedUpdates = true;
            _logger.TraceFormat("MM::OnNewHistory => {0} update(s) installed. Reboot {1}", installed.Count,
                _rebootAfterLastInstall ? "pending" : "not needed");

            EventHandler<InstallCompleteEventArgs> handler = InstallComplete;
            if (handler != null)
            {
                handler(this, new InstallCompleteEventArgs(installed, _rebootAfterLastInstall));
            }
        }
    }
}
