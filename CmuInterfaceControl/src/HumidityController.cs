/*
 * Reads a humidity sensor through the MCU. The detected device id and its conversion time are
 * static, so every instance shares them, and all sensor traffic is serialized on one static lock.
 * A reading triggers a measurement, sleeps for the chip's conversion time in milliseconds, then
 * fetches the value. Failures are swallowed and reported as 0.
 */
using System;
using System.Threading;
using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    public class HumidityController : Controller
    {
        private const ushort TI_HDC1080_DeviceID = 0x1050;
        private const ushort SL_SI7006_DeviceID = 0x0006;
        private const ushort TE_HTU21D_DeviceID = 0x0032;

        /// <summary>
        /// Delays in milliseconds passed to Thread.Sleep between triggering a measurement and
        /// reading its result.
        /// </summary>
        private const byte TI_HDC1080_H14_T14_ConversionTime = 7; // Max conv time is 6.35 ms
        private const byte SL_SI7006_H12_T14_ConversionTime = 13; // Max conv time is 12.3 ms 
        private const byte TE_HTU21D_H11_T11_ConversionTime = 14; // Max conv time is 15 ms

        /// <summary>
        /// Zero means no sensor was detected; sensor operations do nothing when it is zero.
        /// </summary>
        private static ushort DeviceID = 0x0000;
        /// <summary>
        /// Left at its default of 0 if the id matches no known chip, so the wait before reading is
        /// then zero.
        /// </summary>
        private static byte ConversionTime;
        /// <summary>
        /// Monitor locks are reentrant, so ReadDeviceID can run under this lock while GetDeviceID
        /// takes it again.
        /// </summary>
        private static readonly object m_lock = new object();

        public HumidityController()
        {
            lock (m_lock)
            {
                // Only a construction that finds no id yet queries the sensor, so a failed
                // detection is retried by the next construction.
                if (DeviceID == 0)
                {
                    ReadDeviceID();
                }
            }
        }
        
        public bool GetSensorPresence()
        {
            lock (m_lock)
            {
                // Queries the sensor again on each call, so presence reflects its current state
                // rather than the cached id.
                ReadDeviceID();
                if(DeviceID != 0x0000)
                {
                    return true;
                }
                return false;
            }
        }

        // Called under m_lock: reads the sensor's id and the conversion time that goes with it.
        private void ReadDeviceID()
        {
            DeviceID = GetDeviceID();
            // An unrecognized id leaves ConversionTime at its previous value.
            switch (DeviceID)
            {
                case TI_HDC1080_DeviceID:
                    ConversionTime = TI_HDC1080_H14_T14_ConversionTime;
                    break;

                case SL_SI7006_DeviceID:
                    ConversionTime = SL_SI7006_H12_T14_ConversionTime;
                    break;

                case TE_HTU21D_DeviceID:
                    ConversionTime = TE_HTU21D_H11_T11_ConversionTime;
                    break;
            }
        }

        private void MeasureSensor(HumiditySensorType type)
        {
            if (DeviceID != 0x0000)
            {
                lock (m_lock)
                {
                    Set(new HumidityMeasureSensorMessage(type));
                }
            }
        }

        public Int16 GetSensor(HumiditySensorType type)
        {
            if (DeviceID != 0x0000)
            {
                try
                {
                    lock (m_lock)
                    {
                        MeasureSensor(type);
                        // Waits for the conversion to finish before the value is fetched.
                        Thread.Sleep(ConversionTime);

                        var response = Get(new HumidityGetSensorMessage(type));
                        var reply = new HumidityGetSensorReplyMessage(response);
                        return reply.Value;
                    }
                }
                catch (Exception)
                {
                    // Any failure returns 0, which cannot be told apart from a real reading of 0.
                    return 0;
                }
            }
            return 0;
        }

        public void SetHeaterState(HeaterState state)
        {
            if (DeviceID != 0x0000)
            {
                try
                {
                    lock (m_lock)
                    {
                        Set(new HumiditySetHeaterStateMessage(state));
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public UInt16 GetDeviceID()
        {
            try
            {
                lock (m_lock)
                {
                    var response = Get(new HumidityGetDeviceIDMessage());
                    var reply = new HumidityGetDeviceIDReplyMessage(response);
                    return reply.DeviceID;
                }
            }
            catch (Exception)
            {
                // Failures map to 0, which the rest of the class treats as no sensor present.
                return 0x0000;
            }
        }
    }
}
