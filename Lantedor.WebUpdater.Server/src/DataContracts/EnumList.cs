#region Using directives

#region Using System namespaces


#endregion

#endregion

namespace Lantedor.WebUpdater.DataContracts
{
    /// <summary>
    /// Return result of all operations done.
    /// </summary>
    public enum OperationResult
    {
        /// <summary>
        /// None is returned.
        /// </summary>
        None = 0,

        /// <summary>
        /// In progress: the code 0 the deployer sends for a step that has started.
        /// </summary>
        InProgress = None,
        /// <summary>
        /// Success.
        /// </summary>
        Success,
        /// <summary>
        /// Failure.
        /// </summary>
        Failure,
        /// <summary>
        /// Skipped.
        /// </summary>
        Skipped
    };

    /// <summary>
    /// State of web updater.
    /// </summary>
    public enum State
    {
        /// <summary>
        /// Web updater is idle.
        /// </summary>
        Idle = 0,
        /// <summary>
        /// Web updater is installing.
        /// </summary>
        Installing,
        /// <summary>
        /// Web updater is completed.
        /// </summary>
        Completed
    };
}
