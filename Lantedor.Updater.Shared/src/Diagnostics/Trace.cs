namespace Lantedor.Updater.Shared.Diagnostics
{
    /// <summary>
    /// List the trace sources supported by the framwork.
    /// </summary>
    public enum TraceSourceType
    {
        /// <summary>
        /// Declares a trace source that is, a service.
        /// </summary>
        Service,
        /// <summary>
        /// Declares a trace source that is, updater service.
        /// </summary>
        UpdaterService,
        /// <summary>
        /// Declares a trace source that is, a provider.
        /// </summary>
        Provider,
        /// <summary>
        /// Declares a trace source that is, a web updater service.
        /// </summary>
        WebUpdater,
        /// <summary>
        /// Declares a trace source that is, a sharpsimulator.
        /// </summary>
        AppSimulator,

        // Trace sources of the updater's handlers and of the web updater.
        Application,
        Debug,
        FileStore,
        FileTransfer,
        Handler,
        Handlers,
        Host,
        KeyHandler,
        LogicalMessages,
        Management,
        Manifest,
        RemoteUpdater,
        ServerOperation,
        SoftwarePackagingService,
        Transceiver,
        UpdateHandlerRequest,
        Updater,
        UpdaterManager,
        WebUpdaterRest
    }

    /// <summary>
    /// The LoggerTopic helps identify what sort of action a log is about.
    /// </summary>
    public enum LoggerTopic
    {
        /// <summary>
        /// Pairing broadcasting
        /// </summary>
        PairingBroadcasting = 1,

        Management
    }
}
