using System;
using System.Threading;
using log4net;

namespace dradaria.agent.framework.cache
{
    /// <summary>
    /// Keeps the agent installer that the pre-installer hands out in the probe share: every half
    /// hour, once the cached installer matches its recorded checksum, a missing or stale copy in
    /// the share is replaced by a link to it.
    /// </summary>
    public class NAPreInstallerCache
    {
        private const long MINUTE = 60 * 1000;
        private const long HALF_HOUR = 30 * MINUTE;

        private static readonly NAPreInstallerCache instance = new NAPreInstallerCache();

        private readonly AgentLog logger;
        private readonly NAPreInstallerChanges changes;
        private readonly Timer timer;

        public static NAPreInstallerCache Instance
        {
            get { return instance; }
        }

        private NAPreInstallerCache()
        {
            logger = new AgentLog(LogManager.GetLogger(typeof(NAPreInstallerCache)), null, null);
            changes = new NAPreInstallerChanges(logger);
            timer = new Timer(TimerCallBack, null, MINUTE, HALF_HOUR);
        }

        private void TimerCallBack(object state)
        {
            try
            {
                string installer = ProbeRepositoryConfig.Instance.LatestAgentInstallerPath;
                if (!changes.IsValidAgent(installer))
                {
                    if (logger.IsInfoEnabled) logger.InfoFormat("NAPreInstallerCache: no valid cached installer at {0} yet", installer);
                    return;
                }
                if (!changes.VerifyAndFixNAShareAgent())
                {
                    if (logger.IsWarnEnabled) logger.Warn("NAPreInstallerCache: could not verify the installer in the probe share");
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled) logger.ErrorFormat("NAPreInstallerCache: check failed: {0}", e.Message);
            }
        }
    }
}
