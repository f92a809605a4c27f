// Stands in for the management engine's agent watchdog: the command line that starts it.
using System;
using System.Threading;

namespace AmtWatchdogStandIn
{
    /// <summary>
    /// AmtWatchdogStandIn.exe &lt;user&gt; &lt;password&gt; [heartbeat seconds] serves the agent
    /// watchdog on 127.0.0.1:16992 with that engine account until killed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            ushort heartbeat = 30;
            if (args.Length < 2 || args.Length > 3 || (args.Length == 3 && !ushort.TryParse(args[2], out heartbeat)))
            {
                Console.Error.WriteLine("Usage: AmtWatchdogStandIn.exe <user> <password> [heartbeat seconds, default 30]");
                return 2;
            }
            new AgentWatchdogService(args[0], args[1], heartbeat).Start();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
