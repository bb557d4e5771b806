/*
 * Requests PMU firmware information in the Firmware command class: the running version, the boot
 * and factory versions, and an update command. Requests carry no body. Replies pass ProcessReply
 * the expected payload size alongside the struct type, then expose the decoded struct through a
 * typed property.
 */
using CmuInterfaceControl;

namespace CmuInterfaceControl.Messages {
    public class PmuFirmwareMessage : PmuCommMessage {
        public enum CommandType : int {
            Version = 0,
            Update = 1,
            VersionBoot = 2,
        }

        public PmuFirmwareMessage(CommandType type) : base(CommMessage.CommandClass.Firmware) {
            m_messageHeader.Type = (byte)type;
        }
    }

    public class PmuFirmwareVersionMessage : PmuFirmwareMessage {
        public PmuFirmwareVersionMessage() : base(PmuFirmwareMessage.CommandType.Version) {
            this.CreatePayload();
        }
    }

    public class PmuFirmwareVersionReply : PmuFirmwareMessage {
        /// <summary>
        /// 1 + 1 + 2 + 1 bytes, the packed size of PmuFirmwareVersion.
        /// </summary>
        internal const int PayloadSize = 5;

        public PmuFirmwareVersionReply(byte[] rawMessage) : base(PmuFirmwareMessage.CommandType.Version) {
            this.ProcessReply<PmuFirmwareVersion>(rawMessage, PayloadSize);
        }

        public PmuFirmwareVersion Version {
            get {
                return (PmuFirmwareVersion)m_messageBody;
            }
        }
    }

    public class PmuFirmwareBootVersionMessage : PmuFirmwareMessage {
        public PmuFirmwareBootVersionMessage() : base(PmuFirmwareMessage.CommandType.VersionBoot) {
            this.CreatePayload();
        }
    }

    public class PmuFirmwareBootVersionReply : PmuFirmwareMessage {
        /// <summary>
        /// Five single-byte fields of PmuFirmwareBootVersion.
        /// </summary>
        internal const int PayloadSize = 5;

        public PmuFirmwareBootVersionReply(byte[] rawMessage) : base(PmuFirmwareMessage.CommandType.VersionBoot) {
            this.ProcessReply<PmuFirmwareBootVersion>(rawMessage, PayloadSize);
        }

        public PmuFirmwareBootVersion Versions {
            get {
                return (PmuFirmwareBootVersion)m_messageBody;
            }
        }
    }

    public class PmuFirmwareUpdateMessage : PmuFirmwareMessage {
        /// <summary>
        /// Carries no body; the command consists of the Update type byte alone.
        /// </summary>
        public PmuFirmwareUpdateMessage() : base(PmuFirmwareMessage.CommandType.Update) {
            this.CreatePayload();
        }
    }
}
