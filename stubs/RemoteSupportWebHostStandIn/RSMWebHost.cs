// Stand-in for the remote-support web host assembly (RSMWebHost.dll) that the RSM.zip package
// holds beside RSMWinService.exe. The remote-support install only registers it in the global
// assembly cache (the GAC stand-in, stubs/EnterpriseServicesStandIn), which needs no more than an
// assembly; the real one serves the RSMWeb pages for the web service, which nothing here asks for.
namespace RemoteSupportStandIn
{
    public class RSMWebHost
    {
    }
}
