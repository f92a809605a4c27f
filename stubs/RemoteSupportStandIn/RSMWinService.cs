// Stand-in for the remote-support web service program (RSMWinService.exe) that the RSM.zip
// package holds. It runs as a service doing nothing but staying up; its installer, run by
// InstallUtil, registers the service RSMWebServer with the Service Control Manager stand-in.
using System.ServiceProcess;

namespace RemoteSupportStandIn
{
    public class RSMWinService : ServiceBase
    {
        public const string Name = "RSMWebServer";

        public RSMWinService()
        {
            ServiceName = Name;
        }

        public static void Main()
        {
            ServiceBase.Run(new RSMWinService());
        }
    }
}
