namespace dradaria.agent.module.tunnel_common.util
{
    /// <summary>
    /// Process-wide settings of the tunnel loggers. LogLevel follows the appliance log level:
    /// 0 errors only, 1 adds warnings, 2 adds information, 3 and above add debug output.
    /// </summary>
    public class TunnelLoggerParameters
    {
        private static readonly TunnelLoggerParameters instance = new TunnelLoggerParameters();

        private TunnelLoggerParameters() { }

        public static TunnelLoggerParameters Instance
        {
            get { return instance; }
        }

        public int LogLevel { get; set; } = 2;
    }
}
