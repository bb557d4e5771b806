// Stand-in for System.ServiceProcess.ServiceControllerStatus (the states of a Windows service), with the
// Windows values; compiled into both service manager stand-ins (ServiceManager, CuistotServiceManager).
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
