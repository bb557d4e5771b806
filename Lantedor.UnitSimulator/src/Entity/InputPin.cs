/*
 * Represents one numbered input of a unit; its State setter raises InputPinStateChanged with the
 * new value only when the value actually changes, so setting the same state twice raises nothing.
 */
using System;

namespace Lantedor.UnitSimulator.Entity
{
    public class InputPin : Entity
    {
        protected InputPinState m_inputPinState;

        public InputPinState State
        {
            get { return m_inputPinState; }
            set
            {
                // Raise event only if there is a change of state.
                var handler = InputPinStateChanged;
                if (m_inputPinState != value)
                {
                    m_inputPinState = value;
                    if (handler != null)
                    {
                        handler(this, new InputPinEventArgs() {State = value});
                    }
                }
            }
        }

        public event EventHandler InputPinStateChanged;

        public InputPin(int inputNumber, Unit unit) : base(inputNumber, unit)
        {            
        }

        public class InputPinEventArgs : EventArgs
        {
            public InputPinState State { get; set; }
        }
    }
}
