/*
 * Follows the keepalive set/get pattern for the Led command class with a one-byte PmuLed struct.
 * The set request sends the caller's struct; the get request sends no body, and its reply decodes
 * one byte.
 */
using CmuInterfaceControl;

namespace CmuInterfaceControl.Messages {
    public class PmuLedMessage : PmuCommMessage {
        public enum CommandType : int {
            SetLed = 0,
            GetLed = 1,
        }

        public PmuLedMessage(CommandType type) : base(CommMessage.CommandClass.Led) {
            m_messageHeader.Type = (byte)type;
        }
    }

    public class PmuSetLedMessage : PmuLedMessage {
        public PmuSetLedMessage(PmuLed ledStatus) : base(PmuLedMessage.CommandType.SetLed) {
            this.CreatePayload<PmuLed>(ledStatus);
        }
    }

    public class PmuGetLedMessage : PmuLedMessage {
        public PmuGetLedMessage() : base(PmuLedMessage.CommandType.GetLed) {
            this.CreatePayload();
        }
    }

    public class PmuGetLedReply : PmuLedMessage {
        /// <summary>
        /// One OnOff byte.
        /// </summary>
        internal const int PayloadSize = 1;

        public PmuGetLedReply(byte[] rawMessage) : base(PmuLedMessage.CommandType.GetLed) {
            this.ProcessReply<PmuLed>(rawMessage, PayloadSize);
        }

        public PmuLed LedStatus {
            get {
                return (PmuLed)m_messageBody;
            }
        }
    }
}
