/*
 * Sets and reads the PMU keepalive switch in the Keepalive command class. The set request sends
 * the caller's one-byte PmuKeepalive as its payload. The get request has no body, and its reply
 * decodes one byte into the same struct, read through KeepaliveStatus.
 */
using CmuInterfaceControl;

namespace CmuInterfaceControl.Messages {
    public class PmuKeepaliveMessage : PmuCommMessage {
        public enum CommandType : int {
            SetKeepalive = 0,
            GetKeepalive = 1,
        }

        public PmuKeepaliveMessage(CommandType type) : base(CommMessage.CommandClass.Keepalive) {
            m_messageHeader.Type = (byte)type;
        }
    }

    public class PmuSetKeepaliveMessage : PmuKeepaliveMessage {
        public PmuSetKeepaliveMessage(PmuKeepalive keepaliveStatus) : base(PmuKeepaliveMessage.CommandType.SetKeepalive) {
            this.CreatePayload<PmuKeepalive>(keepaliveStatus);
        }
    }

    public class PmuGetKeepaliveMessage : PmuKeepaliveMessage {
        public PmuGetKeepaliveMessage() : base(PmuKeepaliveMessage.CommandType.GetKeepalive) {
            this.CreatePayload();
        }
    }

    public class PmuGetKeepaliveReply : PmuKeepaliveMessage {
        /// <summary>
        /// PmuKeepalive holds just its OnOff byte.
        /// </summary>
        internal const int PayloadSize = 1;

        public PmuGetKeepaliveReply(byte[] rawMessage) : base(PmuKeepaliveMessage.CommandType.GetKeepalive) {
            this.ProcessReply<PmuKeepalive>(rawMessage, PayloadSize);
        }

        public PmuKeepalive KeepaliveStatus {
            get {
                return (PmuKeepalive)m_messageBody;
            }
        }
    }
}
