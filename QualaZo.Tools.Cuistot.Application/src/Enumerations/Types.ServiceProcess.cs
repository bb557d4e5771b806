namespace QualaZo.Tools.Cuistot.Application.Enumerations
{
    /// <summary>Specifies the set of values that are used to indicate the current state of a service.</summary>
    public enum ServiceState
    {
        /// <summary>The service is uninstalled.</summary>
        Uninstalled = -1,
        /// <summary>The service is not running.</summary>
        Stopped = 1,
        /// <summary>The service is starting.</summary>
        StartPending = 2,
        /// <summary>The service is stopping.</summary>
        StopPending = 3,
        /// <summary>The service is running.</summary>
        Running = 4,
        /// <summary>The service continue is pending.</summary>
        ContinuePending = 5,
        /// <summary>The service pause is pending.</summary>
        PausePending = 6,
        /// <summary>The service is paused.</summary>
        Paused = 7
    }

    /// <summary>Specifies how a service should be started.</summary>
    public enum StartMode : int
    {
        /// <summary>Device driver loaded by the boot loader (cannot be set programatically).</summary>
        Boot,
        /// <summary>Device driver started during kernel initialization (cannot be set programatically).</summary>
        System,
        /// <summary>Service started automatically by the system.</summary>
        Automatic,
        /// <summary>Service is started by the Service Control Manager when a process calls the ServiceController.Start method.</summary>
        Manual,
        /// <summary>Service cannot be started.</summary>
        Disabled,
    }
}
