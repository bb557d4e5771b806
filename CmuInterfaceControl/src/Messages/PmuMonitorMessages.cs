/*
 * Queries PMU telemetry in the Monitor command class: supply voltages and currents, platform
 * flags, uptime and power-up info. Every request carries no body. Each reply passes ProcessReply a
 * fixed payload size equal to its struct's size and exposes the decoded struct through a typed
 * property. Class Monitor with type 0 is also what MonitorMessage uses for VoltagesAndCurrents.
 * Which reply class the caller builds decides whether the bytes are read as this 40-byte struct or
 * as the 16-byte MonitorVoltagesAndCurrents.
 */
using CmuInterfaceControl;

namespace CmuInterfaceControl.Messages {
    public class PmuMonitorMessage : PmuCommMessage {
        public enum CommandType : int {
            VoltagesAndCurrents = 0,
            PlatformFlags = 1,
            Uptime = 2,
            PwrupInfo = 3,
        }

        public PmuMonitorMessage(CommandType type) : base(CommMessage.CommandClass.Monitor) {
            m_messageHeader.Type = (byte)type;
        }
    }

    public class PmuMonitorGetVoltagesAndCurrentsMessage : PmuMonitorMessage {
        public PmuMonitorGetVoltagesAndCurrentsMessage() : base(PmuMonitorMessage.CommandType.VoltagesAndCurrents) {
            this.CreatePayload();
        }
    }

    public class PmuMonitorGetVoltagesAndCurrentsReply : PmuMonitorMessage {
        /// <summary>
        /// Twenty 16-bit readings, 2 bytes each.
        /// </summary>
        internal const int PayloadSize = 40;

        public PmuMonitorGetVoltagesAndCurrentsReply(byte[] rawMessage) : base(PmuMonitorMessage.CommandType.VoltagesAndCurrents) {
            this.ProcessReply<PmuMonitorVoltagesAndCurrents>(rawMessage, PayloadSize);
        }

        public PmuMonitorVoltagesAndCurrents VoltagesAndCurrents {
            get {
                return (PmuMonitorVoltagesAndCurrents)m_messageBody;
            }
        }
    }

    public class PmuMonitorGetPlatformFlagsMessage : PmuMonitorMessage {
        public PmuMonitorGetPlatformFlagsMessage() : base(PmuMonitorMessage.CommandType.PlatformFlags) {
            this.CreatePayload();
        }
    }

    public class PmuMonitorGetPlatformFlagsReply : PmuMonitorMessage {
        /// <summary>
        /// 1 + 1 + 4 + 4 + 1; this total holds only because PmuMonitorPlatformFlags is packed.
        /// </summary>
        internal const int PayloadSize = 11;
        public PmuMonitorGetPlatformFlagsReply(byte[] rawMessage) : base(PmuMonitorMessage.CommandType.PlatformFlags) {
            this.ProcessReply<PmuMonitorPlatformFlags>(rawMessage, PayloadSize);
        }

        public PmuMonitorPlatformFlags PlatformFlags {
            get {
                return (PmuMonitorPlatformFlags)m_messageBody;
            }
        }
    }

    public class PmuMonitorGetUptimeMessage : PmuMonitorMessage {
        public PmuMonitorGetUptimeMessage() : base(PmuMonitorMessage.CommandType.Uptime) {
            this.CreatePayload();
        }
    }

    public class PmuMonitorGetUptimeReply : PmuMonitorMessage {
        /// <summary>
        /// One UInt32 uptime value.
        /// </summary>
        internal const int PayloadSize = 4;
        public PmuMonitorGetUptimeReply(byte[] rawMessage) : base(PmuMonitorMessage.CommandType.Uptime) {
            this.ProcessReply<PmuMonitorUptime>(rawMessage, PayloadSize);
        }

        public PmuMonitorUptime Uptime {
            get {
                return (PmuMonitorUptime)m_messageBody;
            }
        }
    }

    public class PmuMonitorGetPwrupMessage : PmuMonitorMessage {
        public PmuMonitorGetPwrupMessage() : base(PmuMonitorMessage.CommandType.PwrupInfo) {
            this.CreatePayload();
        }
    }

    public class PmuMonitorGetPwrupReply : PmuMonitorMessage {
        /// <summary>
        /// One UInt32 of power-up info.
        /// </summary>
        internal const int PayloadSize = 4;

        public PmuMonitorGetPwrupReply(byte[] rawMessage) : base(PmuMonitorMessage.CommandType.PwrupInfo) {
            this.ProcessReply<PmuMonitorPowerUp>(rawMessage, PayloadSize);
        }

        public PmuMonitorPowerUp PwrupInfo {
            get {
                return (PmuMonitorPowerUp)m_messageBody;
            }
        }
    }
}
