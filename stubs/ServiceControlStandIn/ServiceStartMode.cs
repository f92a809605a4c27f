// Stand-in for the Service Control Manager's start types (System.ServiceProcess.ServiceStartMode).
// Values are the native SERVICE_*_START codes, so they can be passed to native calls as they are.
namespace System.ServiceProcess
{
    public enum ServiceStartMode
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }
}
