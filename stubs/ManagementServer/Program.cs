// Stands in for the management server: the command line that starts it, or queues a push.
using System;
using System.Collections.Generic;
using System.Threading;

namespace ManagementServer
{
    /// <summary>
    /// ManagementServer.exe --port 8080 --data &lt;folder&gt; serves until killed.
    /// ManagementServer.exe --data &lt;folder&gt; --appliance &lt;id&gt; --push &lt;messageid&gt;
    /// [--param name=value ...] queues a push message for the running server to deliver.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8080;
            string dataFolder = null;
            string pushMessageId = null;
            int applianceId = 0;
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--port": port = int.Parse(value); break;
                    case "--data": dataFolder = value; break;
                    case "--push": pushMessageId = value; break;
                    case "--appliance": applianceId = int.Parse(value); break;
                    case "--param":
                        int split = value.IndexOf('=');
                        parameters.Add(new KeyValuePair<string, string>(value.Substring(0, split), value.Substring(split + 1)));
                        break;
                    default: return Usage();
                }
            }
            if (dataFolder == null || args.Length % 2 != 0)
            {
                return Usage();
            }

            if (pushMessageId != null)
            {
                try
                {
                    Console.WriteLine("Queued " + new DataFolder(dataFolder).QueuePush(applianceId, pushMessageId, parameters));
                    return 0;
                }
                catch (SoapFault fault)
                {
                    Console.Error.WriteLine(fault.Message);
                    return 1;
                }
            }

            StandInServer server = new StandInServer(port, dataFolder);
            server.Start();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static int Usage()
        {
            Console.Error.WriteLine("Usage: ManagementServer.exe --port <port> --data <folder>");
            Console.Error.WriteLine("       ManagementServer.exe --data <folder> --appliance <id> --push <messageid> [--param name=value ...]");
            return 2;
        }
    }
}
