namespace Lantedor.Sharp.Firmware
{
    /// <summary>
    /// Input parameters to specify how a component will be updated if needed.
    /// </summary>
    enum InputParameters
    {
        /// <summary>
        /// No input parameter. Use default logic when updating.
        /// </summary>
        None,

        /// <summary>
        /// Skip update for a component that requires an unsafe update
        /// </summary>
        SkipUnsafeUpdate,
        
        /// <summary>
        /// Skip all updates.
        /// </summary>
        SkipAllUpdates
    }
}
