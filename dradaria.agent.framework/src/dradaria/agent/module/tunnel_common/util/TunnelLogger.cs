using log4net;

namespace dradaria.agent.module.tunnel_common.util
{
    /// <summary>
    /// log4net logger of the tunnel code, filtered by TunnelLoggerParameters.LogLevel on top of the
    /// log4net configuration.
    /// </summary>
    public class TunnelLogger
    {
        private readonly ILog log;

        public TunnelLogger(ILog log)
        {
            this.log = log;
        }

        public void Error(string message)
        {
            log.Error(message);
        }

        public void Warn(string message)
        {
            if (TunnelLoggerParameters.Instance.LogLevel >= 1) log.Warn(message);
        }

        public void Info(string message)
        {
            if (TunnelLoggerParameters.Instance.LogLevel >= 2) log.Info(message);
        }

        public void Debug(string message)
        {
            if (TunnelLoggerParameters.Instance.LogLevel >= 3) log.Debug(message);
        }
    }
}
