using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// log4net logger that writes every level to the console, from a repository of its own so
    /// that the configuration of the agent's loggers is left alone.
    /// </summary>
    public class AgentConsoleILogImplementation : LogImpl
    {
        private static readonly object consoleLock = new object();
        private static Hierarchy consoleHierarchy;

        public AgentConsoleILogImplementation()
            : base(GetConsoleLogger())
        {
        }

        private static ILogger GetConsoleLogger()
        {
            lock (consoleLock)
            {
                if (consoleHierarchy == null)
                {
                    PatternLayout layout = new PatternLayout("[%thread] %d %-5p %m%n");
                    layout.ActivateOptions();
                    ConsoleAppender appender = new ConsoleAppender();
                    appender.Layout = layout;
                    appender.ActivateOptions();

                    Hierarchy hierarchy = new Hierarchy();
                    hierarchy.Root.Level = Level.All;
                    hierarchy.Root.AddAppender(appender);
                    hierarchy.Configured = true;
                    consoleHierarchy = hierarchy;
                }
                return consoleHierarchy.GetLogger("AgentConsole") as ILogger;
            }
        }
    }
}
