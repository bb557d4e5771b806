namespace CmuInterfaceControl.Messages
{
    public class AckNackMessageBase : CommMessage
    {
        public AckNackMessageBase(CommandType typ)
            : base(CommandClass.Ack)
        {
            m_messageHeader.Type = (byte)typ;
        }

        /// <summary>   Determines if the message is a Nack.
        /// The nack is determined based on the type. </summary> 
        public static bool IsNack(byte[] rawData)
        {
            bool isNack = false;
            if (rawData.Length > 4 && rawData[2] == (byte)0x01 && rawData[3] == (byte)0x00)
            {
                isNack = true;
            }
            return isNack;
        }

        public enum CommandType : byte
        {
            Nack = 0x00,
            Ack = 0x01
        }
    }
}
