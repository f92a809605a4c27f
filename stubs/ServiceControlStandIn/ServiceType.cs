// Stand-in for the Service Control Manager's service types (System.ServiceProcess.ServiceType).
// Values are the native SERVICE_* type flags.
namespace System.ServiceProcess
{
    [Flags]
    public enum ServiceType
    {
        KernelDriver = 1,
        FileSystemDriver = 2,
        Adapter = 4,
        RecognizerDriver = 8,
        Win32OwnProcess = 16,
        Win32ShareProcess = 32,
        InteractiveProcess = 256
    }
}
