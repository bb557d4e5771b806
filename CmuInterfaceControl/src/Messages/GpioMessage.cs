/*
 * Builds Io-class CMU messages for reading and setting GPIO state and trigger outputs. Each
 * request subclass fills a packed one- or two-byte body and marshals it into the payload through
 * CreatePayload. Each reply subclass hands the raw frame to ProcessReply, which parses the header
 * and body. Its State property then maps the stored body's state byte to an enum.
 */
using System.Runtime.InteropServices;

namespace CmuInterfaceControl.Messages
{
    public class GpioGetMessage : GpioMessage
    {
        public GpioGetMessage( IoType io )
            : base( CommandType.GetState )
        {
            m_messageHeader.Type = ( byte )CommandType.GetState;
            var body = new GpioGetBody { id = ( byte )io };
            CreatePayload( body );
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct GpioGetBody
        {
            public byte id;
        }
    }

    public class GpioSetMessage : GpioMessage
    {
        public GpioSetMessage( IoType io, IoState state )
            : base( CommandType.SetState )
        {
            // The body is two bytes: the IO id first, then the state, each being the enum's
            // numeric value cast to a byte.
            var body = new GpioSetBody { id = ( byte )io, state = ( byte )state };
            CreatePayload( body );
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct GpioSetBody
        {
            public byte id;
            public byte state;
        }
    }

    public class GpioGetReply : GpioMessage
    {
        public GpioGetReply( byte[] rawMessage )
            : base( CommandType.GetState )
        {
            // Throws unless the reply's length field equals 2, the packed size of
            // GpioGetReplyBody.
            ProcessReply<GpioGetReplyBody>( rawMessage );
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct GpioGetReplyBody
        {
            public readonly byte id;
            public readonly byte state;
        }

        public IoState State
        {
            get
            {
                // Only a state byte of exactly 1 maps to Active, and 0, 2 or any other value reads
                // as Inactive. The id byte is not examined.
                return ( ( GpioGetReplyBody )m_messageBody ).state == 1 ? IoState.Active : IoState.Inactive;
            }
        }
    }

    public class GpioSetTriggerOutMessage : GpioMessage
    {
        public GpioSetTriggerOutMessage( IoType io, IoTriggerState state )
            : base( CommandType.SetTriggerOutput )
        {
            var body = new GpioSetTriggerOutBody { id = ( byte )io, state = ( byte )state };
            CreatePayload( body );
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct GpioSetTriggerOutBody
        {
            public byte id;
            public byte state;
        }
    }

    public class GpioGetTriggerOutMessage : GpioMessage
    {
        public GpioGetTriggerOutMessage( IoType io )
            : base( CommandType.GetTriggerOutput )
        {
            var body = new GpioGetTriggerOutBody { id = ( byte )io };
            CreatePayload( body );
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct GpioGetTriggerOutBody
        {
            public byte id;
        }
    }

    public class GpioGetTriggerOutReply : GpioMessage
    {
        public GpioGetTriggerOutReply( byte[] rawMessage )
            : base( CommandType.GetState )
        {
            // ProcessReply replaces the whole header with the received one, so afterwards Typ
            // reports the type byte from the device rather than the value passed to the base
            // constructor.
            ProcessReply<GpioGetTriggerOutReplyBody>( rawMessage );
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct GpioGetTriggerOutReplyBody
        {
            public readonly byte id;
            public readonly byte state;
        }

        public IoTriggerState State
        {
            get
            {
                // As in GpioGetReply, a state byte of 1 gives Active and every other value gives
                // Inactive.
                return ( ( GpioGetTriggerOutReplyBody )m_messageBody ).state == 1 ?
                           IoTriggerState.Active : IoTriggerState.Inactive;
            }
        }
    }

    public class GpioMessage : CommMessage
    {
        /// <summary>
        /// The values 0 to 3, in declaration order, become the header's type byte.
        /// </summary>
        public enum CommandType
        {
            SetState,
            GetState,
            SetTriggerOutput,
            GetTriggerOutput
        }

        public GpioMessage( CommandType typ )
            : base( CommandClass.Io )
        {
            m_messageHeader.Type = ( byte )typ;
        }
    }
}
