using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace CmuInterfaceControl.Messages
{
	/// <summary>
    /// This class defines message structure and commands that the CMU can 
    /// accept or generate.
    /// 
    /// All communication with the CMU is defined as a master/slave
    /// configuration where all commands and messages originate from the 
    /// master and the slave acknowledges a command by sending a response
    /// if required.
    /// 
    /// Messages are sent in byte streams with the follow coding 
    ///  Bytes[0,1] = Synchronization characters, set to 'e' & 'v' on LPC
    ///  Byte  2    = Message Class
    ///  Byte  3    = Message Type
    ///  Bytes 4&5  = Data length (length of payload), 0 for NULL payload
    ///  Bytes 6-N  = Payload (largest payload is 21 bytes)
    ///  Bytes N,N1 = Check-sum
    ///  
    /// Structures used for easy of message building
    /// 
    /// byte [] MyMessage = new byte[ sizeof( <MyMessage> ) ] /// 
    /// </summary>
    public class CommMessage
    {
        internal const int CommChecksumSize = 2;
        internal const int CommHeaderSize = 4;
        internal const int CommSyncSize = 2;
        internal const int CommTotalOverhead = CommHeaderSize + CommSyncSize + CommChecksumSize;

        const byte SyncChar1 = ( byte )'e';
        const byte SyncChar2 = ( byte )'v';

        protected internal CommMessageHeaderStructure m_messageHeader;
        protected internal object m_messageBody;
        protected internal byte[] m_rawPayload;
        protected internal byte[] m_rawData;

        public CommMessage( CommandClass cls )
        {
            m_messageHeader.Sync1 = SyncChar1;
            m_messageHeader.Sync2 = SyncChar2;
            m_messageHeader.Cls = ( byte )cls;
        }

        public byte[] GetBytes()
        {
            m_messageHeader.Length = ( UInt16 )m_rawPayload.Length;

            int totalLength = m_messageHeader.Length + CommTotalOverhead;
            m_rawData = new byte[totalLength];

            var headerRawMemory = Marshal.AllocHGlobal(totalLength);
            try
            {
                Marshal.StructureToPtr( m_messageHeader, headerRawMemory, true );
                Marshal.Copy( headerRawMemory, m_rawData, 0, CommHeaderSize + CommSyncSize );
            }
            finally
            {
                Marshal.FreeHGlobal( headerRawMemory );
            }

            Array.Copy( m_rawPayload, 0, m_rawData, CommHeaderSize + CommSyncSize, m_messageHeader.Length );
            SetChecksum();

            return m_rawData;
        }

        public byte Typ
        {
            get { return m_messageHeader.Type; }
        }

        public byte Cls
        {
            get { return m_messageHeader.Cls; }
        }

        void SetChecksum()
        {
			byte ck_a = 0;
            byte ck_b = 0;

			int i = CommSyncSize;
			for( ; i < m_messageHeader.Length + CommHeaderSize + CommSyncSize;i++ )
			{
				ck_a = ( byte )( ck_a + m_rawData[i] );
				ck_b = ( byte )( ck_a + ck_b );
            }

			m_rawData[i++] = ck_a;
			m_rawData[i++] = ck_b;
        }

        internal void ProcessReply<T>(byte[] rawMessage)
        {
            int messageSize = Marshal.SizeOf<T>();
            ProcessReply<T>(rawMessage, messageSize);
        }

        internal void ProcessReply<T>(byte[] rawMessage, Int32 messageSize)
        {
            if (rawMessage.Length < CommHeaderSize + CommSyncSize)
            {
                throw new ArgumentException("Message too short: " + RawMessageToString(rawMessage));
            }

            var headerRawMemory = Marshal.AllocHGlobal(CommHeaderSize + CommSyncSize);
            try
            {
                Marshal.Copy(rawMessage, 0, headerRawMemory, CommHeaderSize + CommSyncSize);
                m_messageHeader = Marshal.PtrToStructure<CommMessageHeaderStructure>(headerRawMemory);
            }
            finally
            {
                Marshal.FreeHGlobal(headerRawMemory);
            }

            if (m_messageHeader.Length != messageSize)
            {
                throw new Exception("Malformed reply: " + RawMessageToString(rawMessage));
            }

            var bodyRawMemory = Marshal.AllocHGlobal(messageSize);

            try
            {
                Marshal.Copy(rawMessage, CommHeaderSize + CommSyncSize, bodyRawMemory, messageSize);
                m_messageBody = ( T )Marshal.PtrToStructure( bodyRawMemory, typeof( T ) );
            }
            finally
            {
                Marshal.FreeHGlobal(bodyRawMemory);
            }
        }

        private static string RawMessageToString(byte[] rawMessage)
        {
            return String.Join(" ", rawMessage.Select(b => b.ToString("X2")));
        }

        internal void CreatePayload()
        {
            m_rawPayload = new byte[0];
        }

        internal void CreatePayload<T>(T body)
        {
            // get the unmanaged size of the body
            int StringSize = Marshal.SizeOf<T>();
            CreatePayload(body, StringSize);
        }

        internal void CreatePayload<T>(T body, int messageSize )
        {
            // memory for the body
            var bodyRawMemory = Marshal.AllocHGlobal(messageSize);
                        
            m_rawPayload = new byte[messageSize];

            try
            {
                // copy body data to this memory point
                Marshal.StructureToPtr(body, bodyRawMemory, true);

                // copy allocated block o memory to my data array
                Marshal.Copy(bodyRawMemory, m_rawPayload, 0, messageSize);
            }
            finally
            {
                // free allocated memory to prevent memory leaks
                Marshal.FreeHGlobal(bodyRawMemory);
            }
        }

        internal enum MessageByteStructure
        {
            Sync1,
            Sync2,
            Cls,
            Type,
            LenL,
            LenH,
            Data0
        }

        public enum CommandClass
        {
            Null,
            Ack,
            Io,
            Illum,
            Lens,
            Monitor,
            Firmware,
            Led,
            Keepalive,
            PwrDelay,
            HalMemory,
            Humidity,
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CommMessageHeaderStructure
        {
            public byte Sync1;
            public byte Sync2;
            public byte Cls;
            public byte Type;
            public ushort Length;
        }
    }
}
