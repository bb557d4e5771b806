using System;
using System.Runtime.InteropServices;

namespace CmuInterfaceControl.Messages
{
    /// <summary>
    /// Messages to interact with the IR illuminator.
    /// </summary>
    public class IlluminatorMessage : CommMessage
    {
        /// <summary>
        /// The list of commands the Illuminator can process.
        /// </summary>
        public enum CommandType
        {
            StateSet = 0x00,          // Commands the CMU to set the illuminator state.
            StateGet = 0x01,          // Commands the CMU to send the current state of the illuminator.
            StatusGet = 0x02,         // Commands the CMU to send the current status of the illuminator.
            ExpectedFrameRateSet = 0x03,  // Commands the CMU to set the expected frame rate.
            ExpectedFrameRateGet = 0x04,  // Commands the CMU to send the currently expected frame rate.
            IllumIdGet = 0x05,            // Commands the CMU to send the illuminator id.
            MaxPeriodGet = 0x06,          // Commands the CMU to send a max value the illuminator can support for a single pulse duration.
            Max2pPeriodGet = 0x07,        // Commands the CMU to send a max value the illuminator can support for the pulse sum duration in RTCT mode
        }

        /// <summary>
        /// The constructor for a message to be sent to the camera.
        /// </summary>
        /// <param name="typ">The command to be issued to the CMU.</param>
        public IlluminatorMessage( CommandType typ )
            : base( CommandClass.Illum )
        {
            m_messageHeader.Type = ( byte )typ;
        }
    }

    /// <summary>
    /// Message to command the CMU to set the illuminator state.
    /// </summary>
    public class SetIlluminatorStateMessage : IlluminatorMessage
    {
        public SetIlluminatorStateMessage(IlluminatorType type, IlluminatorState state ) : base( CommandType.StateSet )
        {
            var body = new IlluminatorStateSetBody
            {
                illum_id = ( byte )type,
                state = ( byte )state
            };

            CreatePayload( body );
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct IlluminatorStateSetBody
        {
            /// <summary>
            /// Identify the illuminator to associate to this command. 
            /// </summary>
            public byte illum_id;
            /// <summary>
            /// This specifies the state of the illuminator (ON/dormant/OFF).
            /// </summary>
            public byte state;
        }
    }

    /// <summary>
    /// Command to have the CMU send the state to the get state command.
    /// </summary>
    public class GetIlluminatorStateMessage : IlluminatorMessage
    {
        public GetIlluminatorStateMessage( IlluminatorType type)
            : base( CommandType.StateGet )
        {
            var body = new IlluminatorStateGetBody { illum_id = (byte)type };
            CreatePayload( body );
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct IlluminatorStateGetBody
        {
            /// <summary>
            /// Identify the illuminator to associate to this command. 
            /// </summary>
            public byte illum_id;
        }
    }

    /// <summary>
    /// Reply from the CMU with the requested illuminator state.
    /// </summary>
    public class GetIlluminatorStateReply : IlluminatorMessage
    {
        public GetIlluminatorStateReply( byte[] rawMessage)
            : base( CommandType.StateGet )
        {
            ProcessReply<IlluminatorStateGetReplyBody>( rawMessage );
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct IlluminatorStateGetReplyBody
        {
            public readonly byte illum_id;
            /// <summary>
            /// This specifies the state of the illuminator (ON/dormant/OFF).
            /// </summary>
            public readonly byte state;
        }

        /// <summary>
        /// This specifies the state of the illuminator (ON/dormant/OFF).
        /// </summary>
        public IlluminatorState State
        {
            get
            {
                var body = ( IlluminatorStateGetReplyBody )m_messageBody;
                return ( IlluminatorState )body.state;
            }
        }
    }

    /// <summary>
    /// Command to request the status of the illuminator.
    /// </summary>
    public class GetIlluminatorStatusMessage : IlluminatorMessage
    {
        public GetIlluminatorStatusMessage( )
            : base( CommandType.StatusGet )
        {
            CreatePayload( );
        }
    }

    /// <summary>
    /// Replay from the CMU with the requested illuminator status flags.
    /// </summary>
    public class GetIlluminatorStatusReply : IlluminatorMessage
    {
        public GetIlluminatorStatusReply( byte[] rawMessage)
            : base(CommandType.StatusGet)
        {
            ProcessReply<IlluminatorStatusGetReplyBody>( rawMessage );
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct IlluminatorStatusGetReplyBody
        {
            public readonly Int16 flags_bitmap;
        }

        /// <summary>
        /// The illuminator status flags get bit mapped together 
        /// into one Int16 number.  Use the values in
        /// IlluminatorStatusFlags to mask out the value you want.
        /// </summary>
        public IlluminatorStatusFlags StatusFlags
        {
            get
            {
                var body = ( IlluminatorStatusGetReplyBody )m_messageBody;
                return ( IlluminatorStatusFlags )body.flags_bitmap;
            }
        }
    }

    /// <summary>
    /// Command to set the expected frame rate.
    /// </summary>
    public class SetExpectedFrameRateMessage : IlluminatorMessage
    {
        public SetExpectedFrameRateMessage(IlluminatorFrameRate frameRate)
            : base( CommandType.ExpectedFrameRateSet )
        {
            var body = new ExpectedFrameRateSetBody
            {
                frame_rate = (byte) frameRate
            };

            CreatePayload( body );
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct ExpectedFrameRateSetBody
        {
            /// <summary>
            /// This specifies the expected rate of frame requests from a
            /// source device.  The illuminator will modify the 
            /// pulse width timing to avoid image artifacts.
            /// </summary>
            public byte frame_rate;
        }
    }

   /// <summary>
   /// Command to request the expected frame rate
   /// </summary>
    public class GetExpectedFrameRateMessage : IlluminatorMessage
    {
        public GetExpectedFrameRateMessage( )
            : base( CommandType.ExpectedFrameRateGet )
        {
            CreatePayload( );
        }
    }

    /// <summary>
    /// Replay from the CMU with the requested expected frame rate
    /// </summary>
    public class GetExpectedFrameRateReply : IlluminatorMessage
    {
        public GetExpectedFrameRateReply(byte[] rawMessage)
            : base( CommandType.ExpectedFrameRateGet )
        {
            ProcessReply<ExpectedFrameRateGetReplyBody>( rawMessage );
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct ExpectedFrameRateGetReplyBody
        {
            /// <summary>
            /// This specifies the expected rate of frame requests from a
            /// source device.  The illuminator will modify the 
            /// pulse width timing to avoid image artifacts.
            /// </summary>
            public readonly byte frame_rate;
        }

        /// <summary>
        /// This specifies the expected rate of frame requests from a
        /// source device
        /// </summary>
        public IlluminatorFrameRate FrameRate
        {
            get
            {
                var body = ( ExpectedFrameRateGetReplyBody )m_messageBody;
                return ( IlluminatorFrameRate )body.frame_rate;
            }
        }
    }

    /// <summary>
    /// Command to request the illum IDs.
    /// </summary>
    public class GetIllumIdMessage : IlluminatorMessage
    {
        public GetIllumIdMessage( )
            : base( CommandType.IllumIdGet )
        {
            CreatePayload( );
        }
    }

    /// <summary>
    /// Replay from the CMU for a request command for the illum IDs.
    /// </summary>
    public class GetIllumIdReply : IlluminatorMessage
    {
        public GetIllumIdReply(byte[] rawMessage)
            : base(CommandType.IllumIdGet)
        {
            ProcessReply<IllumIdGetReplyBody>(rawMessage);
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct IllumIdGetReplyBody
        {
            /// <summary>
            /// The id of the illuminator.
            /// </summary>
            public readonly byte IllumId;
        }

        /// <summary>
        /// The interface of IllumId
        /// </summary>
        public IllumId IllumId
        {
            get { return GetIllumId(); }
        }

        private IllumId GetIllumId()
        {
            IllumId enumType = IllumId.InvalidId;
            foreach (int val in Enum.GetValues(typeof(IllumId)))
            {
                if (Convert.ToByte(val) == ((IllumIdGetReplyBody)m_messageBody).IllumId)
                {
                    enumType = (IllumId)((IllumIdGetReplyBody)m_messageBody).IllumId;
                }
            }
            return enumType;
        }
    }

    /// <summary>
    /// Command to request a max value the illuminator can support for a single pulse.
    /// </summary>
    public class GetIlluminatorPulseDurationMaxMessage : IlluminatorMessage
    {
        public GetIlluminatorPulseDurationMaxMessage()
            : base(CommandType.MaxPeriodGet)
        {
            CreatePayload();
        }
    }

    /// <summary>
    /// Replay from the CMU for a request command for a max value the illuminator can support for a single pulse.
    /// </summary>
    public class GetIlluminatorPulseDurationMaxReply : IlluminatorMessage
    {
        public GetIlluminatorPulseDurationMaxReply(byte[] rawMessage)
            : base(CommandType.MaxPeriodGet)
        {
            ProcessReply<GetIlluminatorPulseDurationMaxReplyBody>(rawMessage);
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct GetIlluminatorPulseDurationMaxReplyBody
        {
            public readonly Int16 DurationMax;
        }

        /// <summary>
        /// The interface of DurationMax
        /// </summary>
        public Int16 DurationMax
        {
            get { return ((GetIlluminatorPulseDurationMaxReplyBody)m_messageBody).DurationMax; }
        }
    }

    /// <summary>
    /// Command to request a max value the illuminator can support for the pulse sum duration.
    /// </summary>
    public class GetIlluminatorConsecutivePulsesSumDurationsMaxMessage : IlluminatorMessage
    {
        public GetIlluminatorConsecutivePulsesSumDurationsMaxMessage()
            : base(CommandType.Max2pPeriodGet)
        {
            CreatePayload();
        }
    }

    /// <summary>
    /// Replay from the CMU for a request command for a max value the illuminator can support for the pulse sum duration.
    /// </summary>
    public class GetIlluminatorConsecutivePulsesSumDurationsMaxReply : IlluminatorMessage
    {
        public GetIlluminatorConsecutivePulsesSumDurationsMaxReply(byte[] rawMessage)
            : base(CommandType.Max2pPeriodGet)
        {
            ProcessReply<GetIlluminatorConsecutivePulsesSumDurationsMaxReplyBody>(rawMessage);
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct GetIlluminatorConsecutivePulsesSumDurationsMaxReplyBody
        {
            public readonly Int16 SumDurationsMax;
        }

        /// <summary>
        /// The interface of SumDurationsMax
        /// </summary>
        public Int16 SumDurationsMax
        {
            get { return ((GetIlluminatorConsecutivePulsesSumDurationsMaxReplyBody)m_messageBody).SumDurationsMax; }
        }
    }
}
