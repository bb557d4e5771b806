/*
 * Sends the PMU a restart delay in the PwrDelay command class. The one command serialises a
 * PmuRestartDelay, a single UInt16, as its payload.
 */
using CmuInterfaceControl;

namespace CmuInterfaceControl.Messages {
    public class PmuRestartDelayMessage : PmuCommMessage {
        public enum CommandType : int {
            /// <summary>
            /// With one command, the header type byte is always 0.
            /// </summary>
            SetRestartDelay = 0,
        }

        public PmuRestartDelayMessage(CommandType type) : base(CommMessage.CommandClass.PwrDelay) {
            m_messageHeader.Type = (byte)type;
        }
    }

    public class PmuSetRestartDelayMessage : PmuRestartDelayMessage {
        public PmuSetRestartDelayMessage(PmuRestartDelay delay) : base(PmuRestartDelayMessage.CommandType.SetRestartDelay) {
            this.CreatePayload<PmuRestartDelay>(delay);
        }
    }
}
