/*
 * Keeps a WSUS server's group layout in step with a DMS tree built from the agent configuration.
 * The constructor builds that tree once and rethrows any failure with its message. Each Execute
 * reloads the WSUS tree from the server and synchronizes it against the stored DMS tree.
 * OnExecutionEnd then reschedules this same command and resubmits it, so the sync recurs.
 */
using System;
using dradaria.agent.framework.Configuration;
using Microsoft.UpdateServices.Administration;
using dradaria.agent.framework.AssetDiscovery;
using log4net;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.rpc;
namespace WSUSManager
{
    class GroupConfigCommand : WsusCommand
    {
        public GroupConfigCommand(T_Config config, int timeout) 
            : base(config, "GroupConfiguration", timeout)
        {
            try
            {
                _DmsTree = DmsTree.MakeDmsTree(m_Config);
            }
            catch (Exception ex)
            {
                throw new Exception("Cannot build DMS Tree : " + ex.Message);
            }
        }
        /// <summary>
        /// Orders only against other group configuration commands and returns 0 for any other type;
        /// the older command sorts first, and equal creation times still give -1.
        /// </summary>
        public override int CompareTo(WsusCommand cmd)
        {
            if (!(cmd is GroupConfigCommand))
                return 0;
            if (CreationTime > cmd.CreationTime)
                return 1;
            return -1;
        }
        private DmsTree _DmsTree;

        protected override bool Execute(out string errorMessage)
        {
            bool result = true;

            errorMessage = "Success";
            try
            {
                WsusTree.LoadFromServer();

                result = WsusTree.Instance.Synchronize(_DmsTree, ref errorMessage);
            }
            catch (Exception exc)
            {
                WsusCommandsManager.Logger.Error(exc.StackTrace);
                result = false;
                errorMessage = exc.Message;
            }
            return result;
        }

        protected override void OnExecutionEnd()
        {
            if (!m_Success)
                //5 minuites
                m_TimeToExecute = DateTime.Now.AddMinutes(5);
            else
                //6 hours
                m_TimeToExecute = DateTime.Now.AddHours(6);
            // Resubmitting this same instance is what keeps the sync recurring, so m_TimeToExecute
            // must be set before this call.
            WsusCommandsManager.Instance.SubmitCommand(this);
        }

    }
}
