/*
 * Two-valued input pin state, where open is zero and close is one.
 */
#region USING DIRECTIVES


#endregion USING DIRECTIVES

namespace Lantedor.UnitSimulator.Entity
{
    public enum InputPinState
    {
        INPUT_PIN_OPEN = 0,
        INPUT_PIN_CLOSE = 1
    }
}
