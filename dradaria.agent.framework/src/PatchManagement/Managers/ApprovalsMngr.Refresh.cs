using System;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.PatchManagement.Managers
{
    public partial class ApprovalsMngr
    {
        /// <summary>
        /// The server's config type that carries the patch approvals.
        /// </summary>
        private const string PatchApprovalConfigType = "PatchApproval";

        /// <summary>
        /// Asks the server for the current patch approvals and merges them into the approvals file,
        /// as a config change for them would. A failed request leaves the file as it is.
        /// </summary>
        public void RefreshApprovals()
        {
            _logger.Trace("Refreshing patch approvals from the server");

            T_Config[] cmdList;
            try
            {
                cmdList = ServerProxy.Instance.GetConfig(new[] { PatchApprovalConfigType });
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                    _logger.ErrorFormat("RefreshApprovals => Couldn't get approvals from the server. {0}", ex);
                return;
            }

            if (cmdList == null)
            {
                if (_logger.IsWarnEnabled)
                    _logger.Warn("RefreshApprovals => The server returned no approvals");
                return;
            }

            ProcessApprovals(cmdList);
        }
    }
}
