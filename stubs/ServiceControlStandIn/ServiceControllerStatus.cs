// Stand-in for the Service Control Manager's service states (System.ServiceProcess.ServiceControllerStatus),
// which Mono cannot query on Linux. Values are the native SERVICE_* state codes.
namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
