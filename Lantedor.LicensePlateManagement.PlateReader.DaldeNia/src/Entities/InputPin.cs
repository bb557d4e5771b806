using System;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Entities
{
    /// <summary>
    /// An input of the unit's I/O: its state follows the plate reader's input pin events
    /// (a set input is closed).
    /// </summary>
    public class InputPin : Entity, IInputPin
    {
        private readonly IPlateReaderManager m_plateReaderManager;
        private InputPinState m_state;

        public InputPin(int entityNumber, string name, IPlateReaderManager plateReaderManager)
            : base(entityNumber)
        {
            Name = name;
            m_plateReaderManager = plateReaderManager;
            plateReaderManager.PlateReader.InputPinStateChanged += OnInputPinStateChanged;
        }

        public event Action<IInputPin, InputPinState> InputPinStateChanged;

        public string Name { get; }

        public InputPinState State
        {
            get => m_state;
            set
            {
                if (m_state == value)
                {
                    return;
                }

                m_state = value;
                InputPinStateChanged?.Invoke(this, value);
            }
        }

        public override void Dispose()
        {
            m_plateReaderManager.PlateReader.InputPinStateChanged -= OnInputPinStateChanged;
        }

        private static InputPinState ToState(bool isSet)
        {
            return isSet ? InputPinState.Close : InputPinState.Open;
        }

        private void OnInputPinStateChanged(object sender, InputPinStateChangedEventArgs e)
        {
            if (e.Number == EntityNbr)
            {
                State = ToState(e.State);
            }
        }
    }

    /// <summary>
    /// A relay of the unit's I/O.
    /// </summary>
    public class OutputPin : Entity, IOutputPin
    {
        public OutputPin(int entityNumber, string name, IPlateReaderManager plateReaderManager)
            : base(entityNumber)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
