using System;
using log4net;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace RemoteControl
{
    /// <summary>
    /// The stand-alone VNC service, which shares the screen with the remote-support helper: only
    /// one of them runs at a time.
    /// </summary>
    public static class VNCInterface
    {
        public const string VNC_SERVICE_NAME = "winvnc_service";

        private static readonly TimeSpan ServiceTimeout = new TimeSpan(0, 2, 0);
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(VNCInterface)));

        /// <summary>
        /// True while the VNC service is being installed; set by the code that runs that install.
        /// </summary>
        public static bool VNCIsInstalling { get; set; }

        public static void StopService()
        {
            if (!ServiceUtil.ServiceExists(VNC_SERVICE_NAME))
            {
                return;
            }
            try
            {
                ServiceUtil.StopService(VNC_SERVICE_NAME, true, ServiceTimeout);
            }
            catch (Exception e)
            {
                if (logger.IsWarnEnabled) logger.WarnFormat("VNCInterface.StopService: {0}", e.Message);
            }
        }

        public static void StartService()
        {
            if (!ServiceUtil.ServiceExists(VNC_SERVICE_NAME))
            {
                if (logger.IsWarnEnabled) logger.WarnFormat("VNCInterface.StartService: {0} is not installed", VNC_SERVICE_NAME);
                return;
            }
            try
            {
                ServiceUtil.StartServiceForceSetting(VNC_SERVICE_NAME, false, ServiceTimeout, logger, true);
            }
            catch (Exception e)
            {
                if (logger.IsWarnEnabled) logger.WarnFormat("VNCInterface.StartService: {0}", e.Message);
            }
        }
    }
}
