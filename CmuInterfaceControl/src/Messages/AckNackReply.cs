using System;
using System.Runtime.InteropServices;

namespace CmuInterfaceControl.Messages
{
    /// <summary>   Ack nack reply message.  Used to determine if message has been acked or nacked. </summary>
    public class AckNackReply : AckNackMessageBase
    {
        private readonly CommMessage m_inputMessage;

        public AckNackReply(byte[] rawMessage,CommMessage inputMessage)
            : base(CommandType.Ack)
        {
            ProcessReply<AckNackReplyBody>(rawMessage);
            m_inputMessage = inputMessage;
        }

        /// <summary>   Determines if it is an Ack Nack type message. </summary> 
        public bool IsAcknowledged
        {
            get { return (IsCorrectType && m_messageHeader.Type == (byte)CommandType.Ack); }
        }

        /// <summary>   Determines if this message corresponds to the specified input message. </summary>
        public bool IsCorrectType
        {
            get
            {
                AckNackReplyBody body = (AckNackReplyBody)m_messageBody;
                return m_inputMessage.Cls == body.cls && m_inputMessage.Typ == body.type;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct AckNackReplyBody
        {
            public readonly byte cls;
            public readonly byte type;        
        }
    }
}
