/*
 * Builds an ack or nack message whose packed two-byte body echoes the class and type of the
 * message being answered.
 */
using System.Runtime.InteropServices;

namespace CmuInterfaceControl.Messages
{
    public class AckNackMessage : AckNackMessageBase
    {
        public AckNackMessage(CommandType ackNack,byte cls, byte typ)
            : base(ackNack)
        {
            
            AckNackBody body = new AckNackBody()
            {
                cls = cls,
                type = typ
            };
            CreatePayload(body);
        }

        /// <summary>
        /// Pack = 1 keeps the two bytes adjacent with no padding in the serialized payload.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct AckNackBody
        {
            public byte cls;
            public byte type;

        }
    }
}
