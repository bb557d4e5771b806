/*
 * Two-valued output pin state, where open is zero and close is one.
 */
#region USING DIRECTIVES


#endregion USING DIRECTIVES

namespace Lantedor.UnitSimulator.Entity
{
    public enum OutputPinState
    {
        OUTPUT_PIN_OPEN = 0,
        OUTPUT_PIN_CLOSE = 1
    }
}
