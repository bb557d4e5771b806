/*
 * Event argument classes that carry hardware data to event handlers. Each holds a timestamp plus
 * its payload: a wheel tick count, an input value, a GNSS position with epoch, a joystick select
 * press or release with the PSU display menu item involved, or a hardware change or error tied to
 * a ComponentLocation. They expose public fields only and do no checking.
 */
using System;
using System.Net;
using Lantedor.Sharp.Hal.Io;

namespace Lantedor.Sharp.Hal.BladeRunner
{
    public class WheelTickEventArgs : EventArgs
    {
        public DateTimeOffset EventTime;
        public uint TickValue;
    }

    public class InputEventArgs : EventArgs
    {
        public DateTimeOffset EventTime;
        public uint Value;
    }

    public class GnssEventArgs : EventArgs
    {
        public DateTimeOffset EventTime;
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public ulong Epoch;
    }

    public class JoystickEventArgs : EventArgs
    {
        /// <summary>
        /// The explicit values 0 and 1 fix each member's number when the type is cast to or from an
        /// integer.
        /// </summary>
        public enum JoystickEventType
        {
            SelectPressed = 0,
            SelectReleased = 1
        }
        public DateTimeOffset EventTime;
        public JoystickEventType EventType;
        public PsuDisplayMenuItem MenuItem;
    }


    public class HardwareChangeEventArgs : EventArgs
    {
        public DateTimeOffset Time;
        public ComponentLocation ComponentLocation;
        public IPAddress IpAddress;
        public HardwareChangeType Change;
    }

    public class HardwareErrorEventArgs : EventArgs
    {
        public DateTimeOffset Time;
        public ComponentLocation ComponentLocation;
        public uint ErrorCode;
        public string ErrorText;
    }
}
