/*
 * Re-applies patch approvals fetched from the server on two timers. A full run happens when the
 * non-critical frequency has elapsed; otherwise security and critical updates are refreshed when
 * the critical frequency has. CanRun picks and stores the mode, and Execute fetches the matching
 * configuration into m_Config before running the inherited approval logic. OnExecutionEnd records
 * the run time and submits the same instance again.
 */
#region Using Directives

using System;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;

#endregion

namespace WSUSManager
{
    internal class PatchesApprovalTamperProofCmd : PatchesApprovalCommand
    {
        public PatchesApprovalTamperProofCmd(int timeout)
            : base(null, "PatchesApprovalTamperProof", timeout)
        {
            _LastRunCriticalUpdates = DateTime.Now;
            // The first full run falls one hour after construction. With a frequency of 24 the
            // stored time is 23 hours ago, and adding 24 lands one hour from now.
            _LastRunNonCriticalUpdates = DateTime.Now.AddHours(1 - ApplianceConfig.Instance.WSUS_NonCritical_Tamper_Proofing_Frequency);
        }

        public override int CompareTo(WsusCommand cmd)
        {
            return 0;
        }

        /// <summary>
        /// The base checks are not used. A due full run wins; a frequency of zero or less turns its
        /// timer off. _RunFullUpdates, set here, is read by Execute and OnExecutionEnd.
        /// </summary>
        public override Boolean CanRun()
        {

            Boolean retVal = true;

            double frequency = ApplianceConfig.Instance.WSUS_NonCritical_Tamper_Proofing_Frequency;
            if ((frequency > 0) && ((_LastRunNonCriticalUpdates.AddHours(frequency) <= DateTime.Now)))
            {
                _RunFullUpdates = true;
            }
            else
            {
                frequency = ApplianceConfig.Instance.WSUS_Critical_Tamper_Proofing_Frequency;
                if ((frequency > 0) && (_LastRunCriticalUpdates.AddHours(frequency) <= DateTime.Now))
                {
                    _RunFullUpdates = false;
                }
                else
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        protected override Boolean Execute(out string errorMessage)
        {
            // Set config like it is the first time
            DownloadTConfig();
            return base.Execute(out errorMessage);
        }

        
        protected override void OnExecutionEnd()
        {
            // Times are recorded when the run ends, whatever its outcome, and a full run also
            // resets the critical timer.
            if (_RunFullUpdates == true)
            {
                _LastRunCriticalUpdates = DateTime.Now;
                _LastRunNonCriticalUpdates = DateTime.Now;
            }
            else
            {
                _LastRunCriticalUpdates = DateTime.Now;
            }
            WsusCommandsManager.Instance.SubmitCommand(this);
        }

        private void DownloadTConfig()
        {
            T_Config config = new T_Config();
            if (_RunFullUpdates == true)
            {
                config.key1 = "Full";
            }
            else
            {
                config.key1 = "Classification";
                config.values = new String[] { "Security Updates", "Critical Updates" };
            }

            // With no result from the server, m_Config becomes null and base Execute returns
            // false.
            T_Config[] retVal = ServerProxy.Instance.GetConfig(new String[] { "WSUSPatchApproval" }, new T_Config[] { config });

            if ((retVal != null) && (retVal.Length > 0))
            {
                m_Config = retVal[0];
            }
            else
            {
                m_Config = null;
            }
        }
        private DateTime _LastRunCriticalUpdates;
        private DateTime _LastRunNonCriticalUpdates;
        private bool _RunFullUpdates;
    }

}
