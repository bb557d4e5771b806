/*
 * Two-valued video signal state, where PRESENT is zero and LOST is one.
 */
#region USING DIRECTIVES


#endregion USING DIRECTIVES

namespace Lantedor.UnitSimulator.Entity
{
    public enum VideoSignalStates
    {
        PRESENT = 0,
        LOST = 1
    }
}
