/*
 * Wraps one Windows device driver connection as a single shared object that every controller uses
 * to reach the microcontrollers. It exposes four kinds of access: small fixed-size device control
 * commands (boot pins, production id pins, bootloader mode), request/reply message exchanges
 * addressed to a chosen MCU target, raw read and write calls, and a serial port stream built on
 * the same driver interface. Each call that returns a nonzero driver result turns it into a
 * Win32Exception carrying that code. Unmanaged buffers are allocated per call and released in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DriverHelper;

namespace CmuInterfaceControl
{
    public class CmuDriverAccess
    {
        /// <summary>
        /// Device path handed to DriverInterface once, when the single instance is constructed.
        /// </summary>
        private const string CmuDeviceName = @"\\.\Cmu";

        private readonly IDriverInterface m_driverInterface;
        /// <summary>
        /// Built over the same driver interface as the command methods, so stream traffic and
        /// command traffic share one device connection.
        /// </summary>
        private readonly SerialPortStream m_serialPortStream;
        private static CmuDriverAccess s_instance;

        /// <summary>   Initializes a new instance of the CmuDriverAccess class. </summary>
        private CmuDriverAccess()
        {
            m_driverInterface = new DriverInterface(CmuDeviceName);
            m_serialPortStream = new SerialPortStream(m_driverInterface);
        }

        /// <summary>   Gets the instance. </summary>
        public static CmuDriverAccess GetInstance()
        {
            // The first call constructs the object and later calls return it, so every Controller
            // shares one driver connection and one serial stream.
            return s_instance ?? (s_instance = new CmuDriverAccess());
        }

        public SerialPortStream GetSerialPortStream()
        {
            return m_serialPortStream;
        }
        /// <summary>
        /// The address of the by-value parameter is passed as a 4-byte input buffer; it lives on
        /// the stack and is only valid for the duration of the call.
        /// </summary>
        public unsafe void SetBootPins(uint data)
        {
            var code = DriverInterface.CtlCode(7, 2049, 0, 0);
            int result = m_driverInterface.SetCommand(code,new IntPtr(&data), (uint)Marshal.SizeOf(data));
            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception(result);
            }
        }

        /// <summary>
        /// The driver fills the local uint through its pointer; the buffer size given is 4 bytes.
        /// </summary>
        public unsafe uint ReadProductionIdPins()
        {
            var code = DriverInterface.CtlCode(7, 2048, 0, 0);
            uint data;
            int result = m_driverInterface.GetCommand(code, new IntPtr(&data), (uint)Marshal.SizeOf(data));
            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception(result);
            }
            return data;
        }

        public unsafe void SetBootloaderMode(McuTarget mcuTarget, bool enabled)
        {
            // The target picks the function code: Cmu uses 2051 and any other target uses 2055;
            // the flag is sent as an int of 1 or 0.
            var code = DriverInterface.CtlCode(7, (uint)(mcuTarget == McuTarget.Cmu ? 2051 : 2055), 0, 0);
            int value = enabled ? 1 : 0;
            int result = m_driverInterface.SetCommand(code, new IntPtr(&value), (uint)Marshal.SizeOf(value));
            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception(result);
            }
        }

        public unsafe bool GetBootloaderModeEnabled(McuTarget mcuTarget)
        {
            // Mirrors SetBootloaderMode with codes 2052 and 2056; any nonzero int returned counts
            // as enabled.
            var code = DriverInterface.CtlCode(7, (uint)(mcuTarget == McuTarget.Cmu ? 2052 : 2056), 0, 0);
            int enabled;
            int result = m_driverInterface.GetCommand(code, new IntPtr(&enabled), (uint)Marshal.SizeOf(enabled));
            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception(result);
            }
            return enabled != 0;
        }

        public void SendMessage(McuTarget mcuTarget, byte[] inputData, out byte[] outputData)
        {
            int result;
            var code = DriverInterface.CtlCode(7, (uint)(mcuTarget == McuTarget.Cmu ? 2050 : 2054), 0, 0);

            IntPtr inputDataPtr = Marshal.AllocHGlobal(inputData.Length);
            // Replies can be at most 1024 bytes, because that is the output capacity given to the
            // driver.
            IntPtr outputDataPtr = Marshal.AllocHGlobal(1024);

            try
            {
                // Copy input buffer to unmanaged memory.
                Marshal.Copy(inputData, 0, inputDataPtr, inputData.Length);

                // Call the CCD driver.
                uint numBytesWritten;
                result = m_driverInterface.GetSetCommand(code, inputDataPtr, (uint)inputData.Length, outputDataPtr, 1024, out numBytesWritten);

                // Copy output buffer to managed memory.
                outputData = new byte[numBytesWritten];
                Marshal.Copy(outputDataPtr, outputData, 0, (int)numBytesWritten);
            }
            finally
            {
                Marshal.FreeHGlobal(inputDataPtr);
                Marshal.FreeHGlobal(outputDataPtr);
            }

            // The result is checked only after both unmanaged buffers have been freed, so a
            // failing call does not leave them allocated.
            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception(result);
            }
        }

        public int Write(byte[] data)
        {
            // For a byte array this is one byte per element, so size equals data.Length.
            int size = Marshal.SizeOf(data[0]) * data.Length;
            var ptr = Marshal.AllocHGlobal(size);

            uint numBytesWritten;
            try
            {
                Marshal.Copy(data, 0, ptr, data.Length);
                int result = m_driverInterface.WriteCommand(ptr, (uint)size, out numBytesWritten);
                if (result != 0)
                {
                    throw new System.ComponentModel.Win32Exception(result);
                }
            }
            finally 
            {
                Marshal.FreeHGlobal(ptr);
            }
            // Returns the count the driver reports as written, which may be less than size.
            return (int)numBytesWritten;
        }

        public byte[] Read(uint size)
        {
            var ptr = Marshal.AllocHGlobal((IntPtr)size);

            byte[] data;
            try
            {
                uint numBytesRead;
                int result = m_driverInterface.ReadCommand(ptr, size, out numBytesRead);
                if (result != 0)
                {
                    throw new System.ComponentModel.Win32Exception(result);
                }
                // The returned array is trimmed to the bytes actually read, so it may be shorter
                // than the requested size.
                data = new byte[numBytesRead];
                Marshal.Copy(ptr, data, 0, (int)numBytesRead);                    
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return data;
        }
        // Read until driver has nothing else to return.
        public byte[] ReadAll()
        {
            // Currently we assume driver will provide all available data with a single Read call.
            byte[] data = Read(1024);
            var all = new List<byte>(data);
            // A full 1024-byte chunk is taken to mean more data may follow, and the loop stops at
            // the first shorter read; for example, with 2500 bytes pending the reads return 1024,
            // 1024 and 452, giving 2500 bytes in all.
            while (data.Length == 1024) { data = Read(1024); all.AddRange(data); }
            return all.ToArray();
        }


    }
}
