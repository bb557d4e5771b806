/*
 * Writes and reads the PMU's HalMemory block as a PmuHalStorage struct. The set request serialises
 * the caller's struct as its payload through CreatePayload<T>. The get request carries no body,
 * and its reply decodes 32 bytes back into the same struct.
 */
using CmuInterfaceControl;

namespace CmuInterfaceControl.Messages {
    public class PmuHalStorageMessage : PmuCommMessage {
        public enum CommandType : int {
            SetHalStorage = 0,
            GetHalStorage = 1,
        }

        public PmuHalStorageMessage(CommandType type) : base(CommMessage.CommandClass.HalMemory) {
            m_messageHeader.Type = (byte)type;
        }
    }

    public class PmuSetHalStorageMessage : PmuHalStorageMessage {
        public PmuSetHalStorageMessage(PmuHalStorage halStorage) : base(PmuHalStorageMessage.CommandType.SetHalStorage) {
            this.CreatePayload<PmuHalStorage>(halStorage);
        }
    }

    public class PmuGetHalStorageMessage : PmuHalStorageMessage {
        public PmuGetHalStorageMessage() : base(PmuHalStorageMessage.CommandType.GetHalStorage) {
            this.CreatePayload();
        }
    }

    public class PmuGetHalStorageReply : PmuHalStorageMessage {
        /// <summary>
        /// 2 + 1 + 1 + 1 + 1 + 2 + 24 bytes, the packed size of PmuHalStorage.
        /// </summary>
        internal const int PayloadSize = 32;

        public PmuGetHalStorageReply(byte[] rawMessage) : base(PmuHalStorageMessage.CommandType.GetHalStorage) {
            this.ProcessReply<PmuHalStorage>(rawMessage, PayloadSize);
        }

        public PmuHalStorage HalStorage {
            get {
                return (PmuHalStorage)m_messageBody;
            }
        }
    }
}
