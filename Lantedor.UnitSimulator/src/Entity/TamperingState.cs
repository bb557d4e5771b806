/*
 * Two-valued tampering state, where OFF is zero and ON is one.
 */
#region USING DIRECTIVES


#endregion USING DIRECTIVES

namespace Lantedor.UnitSimulator.Entity
{
    public enum TamperingState
    {
        OFF = 0,
        ON = 1
    }
}
