using System;
using System.Runtime.InteropServices;

namespace CmuInterfaceControl.Messages
{
    /// <summary>
    /// Messages to interact with the humidity CMU resources.
    /// </summary>
    public class HumidityMessage : CommMessage
    {
        /// <summary>
        /// The list of commands the humidity CMU resources can process.
        /// </summary>
        public enum CommandType
        {
            SensorMeasure = 0x00,   // Commands the CMU to perform a measurement.
            SensorGet     = 0x01,   // Commands the CMU to send the humidity sensor reading.
            HeaterSet     = 0x02,   // Commands the CMU to set the humidity heater on or off.
            DeviceIDGet   = 0x03    // Commands the CMU to get the deviceID of the humidity sensor
        }

        /// <summary>
        /// The constructor for a message to be sent to the camera.
        /// </summary>
        /// <param name="typ">The command to be issued to the CMU.</param>
        public HumidityMessage(CommandType typ)
            : base(CommandClass.Humidity)
        {
            m_messageHeader.Type = (byte)typ;
        }
    }

    /// <summary>
    /// Message to commands the CMU to perform a humidity sensor reading and update it's timestamps.
    /// </summary>
    public class HumidityMeasureSensorMessage : HumidityMessage
    {
        /// <summary>
        /// Constructor to create the Humidity Measure Sensor Message.
        /// </summary>
        /// <param name="type">the humidity sensorstype specifies which sensor to measure.</param>
        public HumidityMeasureSensorMessage(HumiditySensorType type) : base(CommandType.SensorMeasure)
        {
            var body = new HumidityMeasureSensorBody { type = (byte)type};
            CreatePayload(body);
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct HumidityMeasureSensorBody
        {
            // the humidity sensorstype specifies which sensor to measure.
            public byte type;
        }
    }

    /// <summary>
    /// Message to command the CMU to send the humidity sensor measure - we don't take a measurement.
    /// </summary>
    public class HumidityGetSensorMessage : HumidityMessage
    {
        /// <summary>
        /// Constructor to create the Humidity get message.
        /// </summary>
        public HumidityGetSensorMessage(HumiditySensorType type)
            : base(CommandType.SensorGet)
        {
            var body = new HumidityGetSensorBody { type = ( byte )type };
            CreatePayload(body);
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct HumidityGetSensorBody
        {
            // the humidity sensorstype specifies which sensor to measure.
            public byte type;   
        }
    }
    /// <summary>
    /// Reply from the humidity sensor with the sensor measurement.
    /// This will always be a short value.
    /// </summary>
    public class HumidityGetSensorReplyMessage : HumidityMessage
    {
        const int PayloadSize = sizeof( Int16 );
        /// <summary>
        /// Constructor for the reply message
        /// </summary>
        /// <param name="rawBytes">The byte from which to create the message</param>
        public HumidityGetSensorReplyMessage( byte[] rawBytes )
            : base( CommandType.SensorGet )
        {
            ProcessReply<HumidityGetSensorReply>(rawBytes, PayloadSize);
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct HumidityGetSensorReply
        {
            public readonly Int16 value;
        }

        public Int16 Value
        {
            get { return (( HumidityGetSensorReply )m_messageBody).value; }
        }
    }

    /// <summary>
    /// Message to command the CMU to turn the humidity heater on or off.
    /// </summary>
    public class HumiditySetHeaterStateMessage : HumidityMessage
    {
        /// <summary>
        /// Constructor to create the Humidity Heater Set Message.
        /// </summary>
        /// <param name="state">controls whether the humidity heater is on or off.</param>
        public HumiditySetHeaterStateMessage(HeaterState state) : base(CommandType.HeaterSet)
        {
            var body = new HumiditySetHeaterStateBody { state = (byte)state };
            CreatePayload(body);
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct HumiditySetHeaterStateBody
        {
            // controls whether the humidity heater is on or off.
            public byte state;  
        }
    }

    /// <summary>
    /// Message to command the CMU to send the humidity sensor DeviceID - we don't take a measurement.
    /// </summary>
    public class HumidityGetDeviceIDMessage : HumidityMessage
    {
        /// <summary>
        /// Constructor to create the Humidity get DeviceID message.
        /// </summary>
        public HumidityGetDeviceIDMessage() : base(CommandType.DeviceIDGet)
        {
           CreatePayload();
        }
    }

    /// <summary>
    /// Reply from the humidity sensor with the DeviceID of the sensor
    /// </summary>
    public class HumidityGetDeviceIDReplyMessage : HumidityMessage
    {
        const int PayloadSize = sizeof( UInt16 );

        /// <summary>
        /// Constructor for the DeviceID reply message
        /// </summary>
        /// <param name="rawBytes">The byte from which to create the message</param>
        public HumidityGetDeviceIDReplyMessage( byte[] rawBytes )
            : base( CommandType.DeviceIDGet )
        {
            ProcessReply<HumidityGetDeviceIDReply>(rawBytes, PayloadSize);
        }

        [StructLayout( LayoutKind.Sequential, Pack = 1 )]
        struct HumidityGetDeviceIDReply
        {
            public readonly UInt16 deviceID;
        }

        public UInt16 DeviceID
        {
            get { return ((HumidityGetDeviceIDReply)m_messageBody).deviceID; }
        }
    }

}
