/*
 * Reports the database size, its maximum size and a read count, with both sizes as unsigned 64-bit
 * values.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Portable.Models
{
    /// <summary>
    /// This class is the database storage information.
    /// </summary>
    public class StorageInfo
    {
        public UInt64 DbSize { get; set; }

        public UInt64 MaxDbSize { get; set; }

        public Int32 NbOfReads { get; set; }
    }
}
