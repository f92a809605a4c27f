// Stand-in for the remote-support web host assembly (RSMWebHost.dll) that the RSM.zip package
// holds beside RSMWinService.exe. The remote-support install registers it in the global assembly
// cache (the GAC stand-in, stubs/EnterpriseServicesStandIn); the real one serves the RSMWeb pages
// under /RSM for the web service, which nothing here asks for.
namespace RemoteSupportStandIn
{
    public class RSMWebHost
    {
        public const string VirtualPath = "/RSM";
        public const string PhysicalFolder = "RSMWeb";
    }
}
