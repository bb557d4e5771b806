/*
 * Builds requests for the Monitor command class and decodes their replies into the structs defined
 * with the enums. Each request sets the header type byte to its command and calls CreatePayload
 * with no body. Each reply constructor hands the raw bytes and a target struct type to
 * ProcessReply. The typed property then unboxes m_messageBody as that struct, and the cast throws
 * InvalidCastException if m_messageBody holds any other type.
 */
using CmuInterfaceControl;
using System.Runtime.InteropServices;

namespace CmuInterfaceControl.Messages {
    public class MonitorMessage : CommMessage {
        public enum CommandType : int {
            VoltagesAndCurrents = 0,
            Temperatures = 1,
            Faults = 2,
        }

        /// <summary>
        /// The command value is cast to one byte for the header, so only its low 8 bits are kept.
        /// </summary>
        public MonitorMessage(CommandType type) : base(CommMessage.CommandClass.Monitor) {
            m_messageHeader.Type = (byte)type;
        }
    }

    public class MonitorGetVoltagesAndCurrentsMessage : MonitorMessage {
        public MonitorGetVoltagesAndCurrentsMessage() : base(MonitorMessage.CommandType.VoltagesAndCurrents) {
            this.CreatePayload();
        }
    }

    public class MonitorGetVoltagesAndCurrentsReply : MonitorMessage {
        public MonitorGetVoltagesAndCurrentsReply(byte[] rawMessage) : base(MonitorMessage.CommandType.VoltagesAndCurrents) {
            this.ProcessReply<MonitorVoltagesAndCurrents>(rawMessage);
        }

        public MonitorVoltagesAndCurrents VoltagesAndCurrents {
            get {
                return (MonitorVoltagesAndCurrents)m_messageBody;
            }
        }
    }

    public class MonitorGetTemperaturesMessage : MonitorMessage {
        public MonitorGetTemperaturesMessage() : base(MonitorMessage.CommandType.Temperatures) {
            this.CreatePayload();
        }
    }

    public class MonitorGetTemperaturesReply : MonitorMessage {
        public MonitorGetTemperaturesReply(byte[] rawMessage) : base(MonitorMessage.CommandType.Temperatures) {
            this.ProcessReply<MonitorTemperatures>(rawMessage);
        }

        public MonitorTemperatures Temperatures {
            get {
                return (MonitorTemperatures)m_messageBody;
            }
        }
    }

    public class MonitorGetFaultsReply : MonitorMessage {
        public MonitorGetFaultsReply(byte[] rawMessage) : base(MonitorMessage.CommandType.Faults) {
            this.ProcessReply<MonitorGetFaultsReplyBody>(rawMessage);
        }

        public MonitorFaultFlags Faults {
            get {
                // The 16-bit bitmap widens to int before the cast; e.g. 0x0021 becomes Illuminator
                // | Failsafe.
                return (MonitorFaultFlags)(((MonitorGetFaultsReplyBody)m_messageBody).fault_bitmap);
            }
        }

        /// <summary>
        /// Pack = 1 keeps this body at exactly 2 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct MonitorGetFaultsReplyBody {
            public readonly short fault_bitmap;
        }
    }
}
