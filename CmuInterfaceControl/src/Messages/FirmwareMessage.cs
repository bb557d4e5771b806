/*
 * Builds firmware-class CMU messages: a version request and an update-start command, both with
 * empty payloads, and a version reply whose five-byte body is unmarshalled by ProcessReply and
 * returned as a System.Version.
 */
using System;
using System.Runtime.InteropServices;

namespace CmuInterfaceControl.Messages
{
    public class GetFirmwareVersionMessage : FirmwareMessage
    {
        public GetFirmwareVersionMessage()
            : base( CommandType.GetVersion )
        {
            CreatePayload();
        }
    }

    public class GetFirmwareVersionReply : FirmwareMessage
    {
        public GetFirmwareVersionReply( byte[] rawMessage )
            : base( CommandType.GetVersion )
        {
            // ProcessReply throws unless the header's length field equals 5, the packed size of
            // GetFirmwareVersionReplyBody.
            ProcessReply<GetFirmwareVersionReplyBody>( rawMessage );
        }

        public Version FirmwareVersion
        {
            get
            {
                var body = ( GetFirmwareVersionReplyBody )m_messageBody;
                // The four fields become major, minor, build and revision, and scm is read in host
                // byte order by the marshaller.
                return new Version(body.major, body.minor, body.scm, body.unstable);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct GetFirmwareVersionReplyBody
        {
            public readonly byte major;
            public readonly byte minor;
            public readonly UInt16 scm;
            public readonly byte unstable;
        }
    }

    public class FirmwareUpdateStartMessage : FirmwareMessage
    {
        public FirmwareUpdateStartMessage()
            : base( CommandType.UpdateStart )
        {
            CreatePayload();
        }
    }

    public class FirmwareMessage : CommMessage
    {
        /// <summary>
        /// The values 0 and 1 are written as the header's type byte.
        /// </summary>
        public enum CommandType
        {
            GetVersion,
            UpdateStart,
        }

        public FirmwareMessage( CommandType typ )
            : base( CommandClass.Firmware )
        {
            m_messageHeader.Type = ( byte )typ;
        }
    }
}
