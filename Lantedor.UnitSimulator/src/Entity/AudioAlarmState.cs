/*
 * Two-valued audio alarm state, where OFF is zero and ON is one.
 */
#region USING DIRECTIVES


#endregion USING DIRECTIVES

namespace Lantedor.UnitSimulator.Entity
{
    public enum AudioAlarmState
    {
        OFF = 0,
        ON = 1
    }
}
