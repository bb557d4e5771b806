/*
 * Builds Led-class CMU messages that set and read the LED state and the per-state configuration,
 * which is a level byte plus a text of up to 20 characters. Requests marshal packed bodies into
 * the payload via CreatePayload, and the config body is passed with an explicit 21-byte size.
 * Replies go through ProcessReply, which checks the header's length field against the expected
 * body size before unmarshalling. Their properties expose fields by casting the stored body.
 */
using System;
using System.Runtime.InteropServices;

namespace CmuInterfaceControl.Messages
{
    // Base class for communication with the onboard LEDs
    public class LedMessage : CommMessage
    {
        public enum CommandType
        {
            SetConfig = 0x00,   // Sets the color and message for a singular state
            GetConfig = 0x01,   // Retrieve the color and message for a singular state
            SetState = 0x02,    // Sets the current LED state
            GetState = 0x03     // Retrieves the current LED state
        }

        public LedMessage(CommandType typ) : base(CommandClass.Led)
        {
            m_messageHeader.Type = (byte)typ;
        }
    }

    public class LedGetConfigMessage : LedMessage
    {
        public LedGetConfigMessage(LedState st) : base(CommandType.GetConfig)
        {
            var body = new LedGetConfigBody
            {
                state = (byte)st
            };

            CreatePayload(body);
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct LedGetConfigBody
        {
            public byte state;
        }
    }

    public class LedGetConfigReply : LedMessage
    {
        /// <summary>
        /// The wire body is 21 bytes: one level byte followed by 20 text bytes. C# constants may
        /// refer to each other regardless of declaration order.
        /// </summary>
        const int PayloadSize = 1 + StringSize;
        const int StringSize = 20;

        public LedGetConfigReply(byte[] rawMessage)
            : base(CommandType.GetConfig)
        {
            // Because PayloadSize is passed, a reply is rejected unless its length field is
            // exactly 21.
            ProcessReply<LedGetConfigBody>(rawMessage, PayloadSize);
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct LedGetConfigBody
        {
            public readonly byte level;

            /// <summary>
            /// ByValTStr reads the text as a fixed-length character field and stops at the first
            /// null.
            /// </summary>
            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = StringSize + 1 )]
            public readonly string ledMessage;
        }

        public LedState Level
        {
            get
            {
                var body = ( LedGetConfigBody )m_messageBody;
                return ( LedState )body.level;
            }
        }

        public String Message
        {
            get
            {
                var body = ( LedGetConfigBody )m_messageBody;
                return body.ledMessage;
            }
        }
    }

    public class LedSetConfigMessage : LedMessage
    {
        const int PayloadSize = 1 + StringSize;
        const int StringSize = 20;

        public LedSetConfigMessage( LedState state, String ledMessage )
            : base( CommandType.SetConfig )
        {
            // A longer text is cut to its first 20 characters, so a 25-character text keeps
            // characters 0 to 19. A null text throws when its Length is read.
            if( ledMessage.Length > StringSize )
            {
                ledMessage = ledMessage.Substring( 0, StringSize );
            }

            var body = new LedSetConfigBody
                {
                    state = ( byte )state,
                    ledMessage = ledMessage
                };

            CreatePayload(body, PayloadSize);
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct LedSetConfigBody
        {
            public byte state;

            /// <summary>
            /// With SizeConst 21 the marshaller writes at most 20 characters and a terminating
            /// null, which matches the 20-character trim in the constructor.
            /// </summary>
            [MarshalAs( UnmanagedType.ByValTStr, SizeConst = StringSize + 1 )]
            public string ledMessage;
        }
    }

    public class LedSetStateMessage : LedMessage
    {
        public LedSetStateMessage(LedState state)
            : base(CommandType.SetState)
        {
            var body = new LedSetStateBody
            {
                state = (byte)state
            };

            CreatePayload(body);
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct LedSetStateBody
        {
            public byte state;
        }
    }

    public class LedGetStateMessage : LedMessage
    {
        public LedGetStateMessage()
            : base(CommandType.GetState)
        {
            CreatePayload();
        }
    }

    public class LedGetStateReplyMessage : LedMessage
    {
        public LedGetStateReplyMessage(byte[] rawBytes)
            : base(CommandType.GetState)
        {
            // Throws unless the reply's length field is 1, the size of the single state byte.
            ProcessReply<LedGetStateReply>(rawBytes);
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct LedGetStateReply
        {
            public readonly byte state;
        }

        public LedState State
        {
            get { return (LedState)((LedGetStateReply)m_messageBody).state; }
        }
    }
}
