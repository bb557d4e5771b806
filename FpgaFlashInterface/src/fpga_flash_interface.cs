using DriverHelper;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace FpgaFlashInterface
{
    public class NorFlashInfo
    {
        /// <summary>
        /// Address width in bytes
        /// </summary>
        public int AddressWidth { get; }

        /// <summary>
        /// The OpCode of the erase command
        /// </summary>
        public byte EraseOpcode { get; }

        /// <summary>
        /// Erase size in bytes
        /// </summary>
        public int EraseSize { get; }

        /// <summary>
        /// Flags from the NOR flash
        /// </summary>
        public uint Flags { get; }

        /// <summary>
        /// Device name from the NOR flash
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Page size of the NOR flash in bytes
        /// </summary>
        public int PageSize { get; }

        /// <summary>
        /// The OpCode of the program command
        /// </summary>
        public byte ProgramOpcode { get; }

        /// <summary>
        /// The OpCode of the read command
        /// </summary>
        public byte ReadOpcode { get; }

        /// <summary>
        /// Total device size in bytes
        /// </summary>
        public int Size { get; }

        internal NorFlashInfo(string name, int size,                               // kernel reports device sizes in bytes
                              int pageSize, int eraseSize,
                              int addressWidth, byte readOpcode, byte programOpcode, byte eraseOpcode, uint flags)
        {
            Name = name;
            Size = size;
            PageSize = pageSize;
            EraseSize = eraseSize;
            AddressWidth = addressWidth;
            ReadOpcode = readOpcode;
            EraseOpcode = eraseOpcode;
            ProgramOpcode = programOpcode;
            Flags = flags;
        }

        public override string ToString()
        {
            string retString = string.Format("Name: {0}\n", Name) +
                               string.Format("Size: {0} Kbytes\n", Size / 1024) +     // kernel reports device sizes in bytes
                               string.Format("Page size: {0} bytes\n", PageSize) +
                               string.Format("Erase size: {0} bytes\n", EraseSize) +
                               string.Format("Address width: {0} bytes\n", AddressWidth) +
                               string.Format("Read OpCode: {0:x02}\n", ReadOpcode) +
                               string.Format("Program OpCode: {0:x02}\n", ProgramOpcode) +
                               string.Format("Erase OpCode: {0:x02}\n", EraseOpcode) +
                               string.Format("Flags: {0:x08}", Flags);
            return retString;
        }
    }

    public class FpgaFlashDriverAccess
    {
        /// <summary>
        /// Provides access to a device interface
        /// </summary>
        private FpgaFlashDriverAccess()
        {
            // Initialise the device driver interface
            m_driverInterface = new DriverInterface(DeviceName);
        }

        /// <summary>
        /// Provides a reference to the singleton instance of this class.
        /// </summary>
        public static FpgaFlashDriverAccess GetInstance()
        {
            return s_instance ?? (s_instance = new FpgaFlashDriverAccess());
        }

        /// <summary>
        /// Read and return information about the flash
        /// </summary>
        public unsafe NorFlashInfo NorScan()
        {
            // Construct IOCTL control code
            uint controlCode = DriverInterface.CtlCode(7u, 2048u, 0u, 0u);

            // Struct whose data is received from IOCTL call
            ScanInfo scanData = new ScanInfo();

            // GetCommand() marshals these parameters to unmanaged memory, & passes back response
            int ret = m_driverInterface.GetCommand(controlCode, new IntPtr(&scanData),
                (uint) Marshal.SizeOf(scanData));

            if (ret != 0) throw new Win32Exception(ret);

            /***** Decode data we received from driver ****/

            // struct spi_nor_flash_info.name is char[16] (unmanaged type), so copy it to a managed array first. Then convert to managed string.
            // We need to be careful about how it is converted because the string is not necessarily null-terminated.
            // See: https://docs.microsoft.com/en-ie/dotnet/framework/interop/marshaling-unmanaged-arrays-as-managed-arrays
            //      https://docs.microsoft.com/en-ie/dotnet/framework/interop/default-marshaling-for-arrays
            byte[] nameData = new byte[16];
            Marshal.Copy(new IntPtr(scanData.name), nameData, 0, 16);  // pointer to marshal src, managed/dest array, start index, length in bytes

            StringBuilder sb = new StringBuilder();
            // Enumerable.TakeWhile tests elements starting from left until one fails the test; then terminates
            // https://msdn.microsoft.com/en-us/library/vstudio/bb549038(v=vs.100).aspx
            foreach (byte b in nameData.TakeWhile(b => b != 0))
            {
                sb.Append((char) b);
            }

            // Convert the marshaled data to expose meaningful data to users of this class
            NorFlashInfo ret2 = new NorFlashInfo(sb.ToString(), scanData.Size, scanData.PageSize, scanData.EraseSize,
                scanData.AddressWidth, (byte) scanData.ReadOpcode, (byte) scanData.ProgramOpcode,
                (byte) scanData.EraseOpcode, scanData.Flags);

            return ret2;
        }
        
        /// <summary>
        /// Erase a range of addresses on the flash. The range must be aligned to
        /// the erase size and page size of the device.
        /// </summary>
        public unsafe void Erase(int address, int length)
        {
            // Construct IOCTL control code
            uint controlCode = DriverInterface.CtlCode(7u, 2049u, 0u, 0u);

            // Struct whose data is passed to IOCTL call
            ReadWriteEraseInfo info = new ReadWriteEraseInfo
            {
                Address = address,
                Length = length
            };

            int ret = m_driverInterface.SetCommand(controlCode, new IntPtr(&info), 
                (uint) Marshal.SizeOf(info));
            if (ret != 0) throw new Win32Exception(ret);
        }

        /// <summary>
        /// Read length bytes from the flash starting at address.
        /// </summary>
        public unsafe byte[] Read(int address, int length)
        {
            byte[] readData = new byte[length];

            // Construct IOCTL control code
            uint controlCode = DriverInterface.CtlCode(7u, 2050u, 0u, 0u);

            // Struct whose data is passed to IOCTL call
            ReadWriteEraseInfo info = new ReadWriteEraseInfo
            {
                Address = address,
                Length = length
            };

            // Pin the output buffer so it is not moved due to GC compaction
            // while the driver writes into it
            var outBufferHandle = GCHandle.Alloc(readData, GCHandleType.Pinned);
            int ret;
            try
            {
                ret = m_driverInterface.GetSetCommand(controlCode, new IntPtr(&info),
                    (uint)Marshal.SizeOf(info), outBufferHandle.AddrOfPinnedObject(), (uint)length);
            }
            finally
            {
                outBufferHandle.Free();
            }

            if (ret != 0) throw new Win32Exception(ret);
            return readData;
        }

        /// <summary>
        /// Write length bytes from data to flash starting at address.
        /// </summary>
        public void Write(int address, byte[] data, int length)
        {
            // Construct IOCTL control code
            uint controlCode = DriverInterface.CtlCode(7u, 2051u, 0u, 0u);
            ReadWriteEraseInfo info = new ReadWriteEraseInfo {Address = address, Length = length};

            byte[] buffer = new byte[length + Marshal.SizeOf(info)];
            Array.Copy(data, 0, buffer, Marshal.SizeOf(info), length);

            var handle = GCHandle.Alloc(info, GCHandleType.Pinned);
            Marshal.Copy(handle.AddrOfPinnedObject(), buffer, 0, Marshal.SizeOf(info));
            GCHandle handleBuffer = GCHandle.Alloc(buffer, GCHandleType.Pinned);

            int ret;
            try
            {
                ret = m_driverInterface.SetCommand(controlCode, handleBuffer.AddrOfPinnedObject(),
                    (uint) (Marshal.SizeOf(info) + length));
            }
            finally 
            {
                handleBuffer.Free();
                handle.Free();
            }
            
            if (ret != 0) throw new Win32Exception(ret);
        }

        private static FpgaFlashDriverAccess s_instance;

        // Struct used to transfer the parameters for the different NOR flash commands
        // from this class to device driver
        private struct ReadWriteEraseInfo
        {
            public int Address;
            public int Length;
        }

        /// <summary>
        /// Struct used to ask the device driver to scan for the NOR flash &
        /// pass back information about it
        /// </summary>
        private struct ScanInfo
        {
            public unsafe fixed byte name[16];
            public readonly int Size;
            public readonly int PageSize;
            public readonly int AddressWidth;
            public readonly uint ReadOpcode;
            public readonly uint EraseOpcode;
            public readonly uint ProgramOpcode;
            public readonly int EraseSize;
            public readonly uint Flags;
        }

        private const string DeviceName = @"\\.\FpgaFlash";
        private readonly IDriverInterface m_driverInterface;
    }
}
