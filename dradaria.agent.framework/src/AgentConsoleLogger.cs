using log4net;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Agent logger for test harnesses, used with an AgentConsoleILogImplementation so that
    /// everything it logs shows on the console.
    /// </summary>
    public class AgentConsoleLogger : AgentLog
    {
        public AgentConsoleLogger(ILog log)
            : base(log)
        {
        }
    }
}
