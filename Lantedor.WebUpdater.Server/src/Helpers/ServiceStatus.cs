using System.ServiceProcess;

namespace Lantedor.WebUpdater.Helpers
{
    /// <summary>
    /// Service Status.
    /// </summary>
    public enum ServiceStatus
    {
        /// <summary>
        /// Service is idle.
        /// </summary>
        Idle,
        /// <summary>
        /// Service is running.
        /// </summary>
        Running,
        /// <summary>
        /// Service is stopped.
        /// </summary>
        Stopped,
        /// <summary>
        /// Service is not installed.
        /// </summary>
        NotInstalled,
        /// <summary>
        /// Service is unknown.
        /// </summary>
        Unknown,
        /// <summary>
        /// Service is Continue Pending.
        /// </summary>
        ContinuePending,
        /// <summary>
        /// Service is Paused.
        /// </summary>
        Paused,
        /// <summary>
        /// Service is Pause Pending.
        /// </summary>
        PausePending,
        /// <summary>
        /// Service is Start Pending.
        /// </summary>
        StartPending,
        /// <summary>
        /// Service is Stop Pending.
        /// </summary>
        StopPending
    }
}
