/*
 * Routes configuration arrays to the WSUS command queue. Each static entry point looks only at the
 * first T_Config. When that entry carries data, the method wraps it in a command factory and
 * submits it to WsusCommandsManager.Instance. The server path first stores the settings in
 * WSUSServerConfigData and queues its command only if that singleton then reports Enabled.
 * Exceptions are logged, not rethrown.
 */
using System;

namespace WSUSManager
{
    using System;
    using log4net;
    using dradaria.agent.framework;
    using dradaria.agent.framework.rpc;
    using dradaria.agent.framework.serverproxy;
    public class WSUSConfigManager
    {
        private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(WSUSConfigManager)));

        public static void GenerateWSUSGrpConfig(T_Config[] tConfig)
        {
            // tConfig[0] is read before the try, so a null or empty array throws to the caller; an
            // entry with null complexValues is ignored without logging.
            if (tConfig[0].complexValues != null)
            {
                logger.Info("WsusGroupConfigReceived");
                try
                {
                    WsusCommandsManager.Instance.SubmitCommand(new GroupConfigCmdFactory(tConfig[0]));
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("WsusGroupConfigReceived - Error occured while processing the configuration. Exception: {0}", ex);
                    }
                }
                // Logged even when the submission above threw and was caught.
                logger.Info("WsusGroupConfigReceived and send to the Group Manager");
            }
        }

        public static void GenerateWSUSServerConfig(T_Config[] tConfig)
        {
            if (tConfig[0].complexValues != null)
            {
                logger.Info("WSUSServerConfigReceived");
                try
                {
                    // Storing the settings can start or stop WsusCommandsManager through the
                    // enabled key, so Enabled is read afterwards to decide whether to queue the
                    // server command.
                    WSUSServerConfigData.Instance.SetWSUSServerConfig(tConfig);
                    if (WSUSServerConfigData.Instance.Enabled)
                    {
                        WsusCommandsManager.Instance.SubmitCommand(new ServerConfigCmdFactory(tConfig[0]));
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("WSUSServerConfigReceived - Error occured while processing the configuration. Exception: {0}", ex);
                    }
                }
                logger.Info("WSUSServerConfigReceived and send to the ServerConfig Manager");
            }
        }

        public static void SubmitPatchApprovals(T_Config[] tConfig)
        {
            // Also accepts exactly two plain values with no complexValues; any other shape is
            // ignored.
            if (tConfig[0].complexValues != null || (tConfig[0].values != null && tConfig[0].values.Length == 2))
            {
                logger.Info("PatchApprovalsReceived");
                try
                {
                    WsusCommandsManager.Instance.SubmitCommand(new PatchesApprovalCmdFactory(tConfig[0]));
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("WsusGroupConfigReceived - Error occured while processing the configuration. Exception: {0}", ex);
                    }
                }
                logger.Info("PatchApprovals Submitted");
            }

        }
    }
}
