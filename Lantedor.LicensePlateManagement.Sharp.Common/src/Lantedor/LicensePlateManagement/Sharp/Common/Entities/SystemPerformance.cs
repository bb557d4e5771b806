/*
 * Gathers a snapshot of machine performance: per-CPU usage keyed by name, a total CPU figure, RAM
 * use and drive space. The constructor creates the dictionary and the CPU and memory objects it
 * assigns, all starting at zero. CpusUsage has a private setter, so callers fill the existing
 * dictionary rather than replace it.
 */
using System.Collections.Generic;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    public class SystemPerformance
    {
        #region Constructor

        public SystemPerformance()
        {
            CpusUsage = new Dictionary<string, CpuStruct>();
            DriveCSpace = new MemoryStruct();
            DriveDSpace = new MemoryStruct();
            DriveESpace = new MemoryStruct();
            RamUsage = new MemoryStruct();
            TotalCpuUsage = new CpuStruct();
        }

        #endregion Constructor

        #region Public Properties

        public Dictionary<string, CpuStruct> CpusUsage { get; private set; }

        public MemoryStruct DriveCSpace { get; set; }

        public MemoryStruct DriveDSpace { get; set; }

        public MemoryStruct DriveESpace { get; set; }

        public MemoryStruct RamUsage { get; set; }

        public CpuStruct TotalCpuUsage { get; set; }

        #endregion Public Properties
    }
}
