/*
 * Ranks a component's state, from nothing to do up to needing a manual update.
 */
namespace Lantedor.Sharp.Firmware
{
    /// <summary>
    /// Status of an update (for a component i.e. Up to Date, Update Available and Requires Manual Update)
    /// </summary>
    enum UpdateStatus
    {
        UpToDate = 0,
        SafeUpdatePossible = 1,
        UnsafeUpdatePossible = 2,
        RequiresManualUpdate = 3
    }
}
