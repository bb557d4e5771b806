using System;
using System.Runtime.InteropServices;

namespace CmuInterfaceControl.Messages
{
    public class LensMoveIrisMessage : LensMessage
    {
        public LensMoveIrisMessage(LensType lens, int steps)
            : base(CommandType.MoveIris)
        {
            if (steps < SByte.MinValue || steps > SByte.MaxValue)
            {
                throw new Exception("iris step count overflow.");
            }

            var body = new LensMoveIrisBody
                {
                    lens_id = (byte)lens, 
                    steps = (sbyte)steps
                };

            CreatePayload(body);
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct LensMoveIrisBody
        {
            public byte lens_id;
            /// <summary>
            /// This represents the number of steps that lens should now move.
            /// This is relative to where the lens is currently positioned.
            /// A positive number means the lens will move in a selected postion, while a
            /// negative number means it will move toward a zero position. 
            /// </summary>
            public sbyte steps;
        }
    }

    public class LensQueryIrisReadyMessage : LensMessage
    {
        public LensQueryIrisReadyMessage(LensType lens)
            : base(CommandType.QueryIrisReady)
        {
            var body = new LensQueryIrisReadyBody { lens_id = (byte)lens };
            CreatePayload(body);
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct LensQueryIrisReadyBody
        {
            // The LensType for a query on the status of the lens
            public byte lens_id;
        }
    }

    public class LensQueryIrisReadyReply : LensMessage
    {
        public LensQueryIrisReadyReply(byte[] rawMessage)
            : base(CommandType.QueryIrisReady)
        {
            ProcessReply<LensQueryIrisReadyReplyBody>(rawMessage);
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct LensQueryIrisReadyReplyBody
        {
            // The lens readiness flag
            public readonly byte ready;
        }

        public bool Ready
        {
            get { return ((LensQueryIrisReadyReplyBody)m_messageBody).ready != 0; }
        }
    }

    /// <summary>
    /// Base class for communicating with lens drivers.
    /// </summary>
    public class LensMessage : CommMessage
    {
        public enum CommandType
        {
            MoveIris,
            MoveZoom,
            MoveFocus,
            MoveIrcut,
            QueryIrisReady
        }

        public LensMessage(CommandType typ) : base(CommandClass.Lens)
        {
            m_messageHeader.Type = (byte)typ;
        }
    }
}
