// Stand-in for the caching probe's program that hosts the update cache service. It publishes
// 015's NUSPublic.UpdateService over .NET Remoting where the agent's patch cache looks for it,
// tcp://127.0.0.1:15000/UpdateService, caching below the folder given as the first argument.
// Started as
//   ProbeCacheStandIn.exe <cacheFolder>
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace ProbeCacheStandIn
{
    public static class ProbeCacheStandIn
    {
        private const int Port = 15000;

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ProbeCacheStandIn <cacheFolder>");
                Environment.Exit(2);
            }
            string root = Directory.CreateDirectory(args[0]).FullName;
            ChannelServices.RegisterChannel(new TcpChannel(new Hashtable { { "port", Port }, { "bindTo", "127.0.0.1" } }, null, null), false);
            RemotingServices.Marshal(new NUSPublic.UpdateService(root), "UpdateService");
            Console.WriteLine("Update cache {0} on tcp://127.0.0.1:{1}/UpdateService", root, Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
