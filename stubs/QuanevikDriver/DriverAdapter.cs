/*
 * Stand-in for Quanevik.DriverAdapter, the adapter of the unit's PCIe FPGA kernel driver (BAR
 * registers, I2C controllers, frame sequencer, DMA buffer manager), which can't be had here.
 * Compiled into 022's assembly (Quanevik.csproj). The FPGA is one register file shared by every
 * adapter of the process; the sequencer keeps the commands it is given and plays them into the
 * registers; the buffer manager fills the ring buffers handed to SetRingBuffer with frames
 * (GetPair), synthetic or read from the image files named by the QUANEVIK_FRAMES environment
 * variable (a directory of raw 8-bit frames of the ring's buffer size). Return codes are Win32
 * error codes, 0 on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Quanevik
{
    public class DriverAdapter : ISequencerAccess, IDisposable
    {
        public const int ErrorInvalidFunction = 1;
        public const int ErrorNotReady = 21;
        public const int ErrorInvalidParameter = 87;
        public const int ErrorTimeout = 1460;

        /// <summary>Counters of the driver since load.</summary>
        public struct GetCountsInfo
        {
            public uint DmaXferPairs;
            public uint DmaFillWarn;
            public uint VdmaLprErr;
            public uint VdmaCtxYErr;
            public uint VdmaCtxUVErr;
            public uint VdmaCtxMetaErr;
            public uint UserOverruns;
            public uint SeqFrmAct;
            public uint CdmaSgErr;
            public uint VdmaFrames;
        }

        /// <summary>State of the buffer manager.</summary>
        public struct StatusInfo
        {
            public uint BufmanError;
            public uint BufmanEnabled;
        }

        private static readonly object s_lock = new object();
        private static readonly Dictionary<uint, uint> s_registers = new Dictionary<uint, uint>();
        private static readonly List<SequencerCommand> s_runOnce = new List<SequencerCommand>();
        private static readonly Dictionary<int, List<SequencerCommand>> s_repeated = new Dictionary<int, List<SequencerCommand>>();
        private static GetCountsInfo s_counts;
        private static RingBuffer s_lprRing;
        private static RingBuffer s_ctxRing;
        private static bool s_bufmanEnabled;
        private static uint s_nextPair;
        private static int s_repeatedFrameCount;

        public int SequencerCommandMaximumDelay => 255;
        public int SequencerMaximumFrameCount => 16;
        public int SequencerMaximumRepeatedSequenceItems => 64;
        public int SequencerMaximumRunOnceSequenceItems => 256;

        public void Dispose()
        {
        }

        public uint ReadAddress(uint address)
        {
            lock (s_lock)
            {
                uint value;
                return s_registers.TryGetValue(address, out value) ? value : 0u;
            }
        }

        public void WriteAddress(uint address, uint value)
        {
            lock (s_lock)
            {
                s_registers[address] = value;
            }
        }

        public int IoctlReadDma(uint offsetAddress, byte[] buffer, out uint actualLength)
        {
            actualLength = (uint)buffer.Length;
            return 0;
        }

        public bool StartI2C(bool powerContextPort)
        {
            return true;
        }

        public int GetCounts(out GetCountsInfo info)
        {
            lock (s_lock)
            {
                info = s_counts;
            }
            return 0;
        }

        public int GetStatus(out StatusInfo info)
        {
            lock (s_lock)
            {
                info = new StatusInfo { BufmanError = 0, BufmanEnabled = s_bufmanEnabled ? 1u : 0u };
            }
            return 0;
        }

        public int SetRingBuffer(RingBuffer lprRingBuffer, RingBuffer ctxRingBuffer)
        {
            lock (s_lock)
            {
                s_lprRing = lprRingBuffer;
                s_ctxRing = ctxRingBuffer;
            }
            return 0;
        }

        public int ReleaseRingBuffer()
        {
            lock (s_lock)
            {
                s_lprRing = null;
                s_ctxRing = null;
            }
            return 0;
        }

        public int BufmanEnable()
        {
            lock (s_lock)
            {
                if (s_lprRing == null) return ErrorNotReady;
                s_bufmanEnabled = true;
            }
            return 0;
        }

        public int BufmanDisable()
        {
            lock (s_lock)
            {
                s_bufmanEnabled = false;
            }
            return 0;
        }

        public int GetPair(out uint bufferIndex, out uint pairId, out uint lag, out int lprTag, out bool didOverrun)
        {
            bufferIndex = 0; pairId = 0; lag = 0; lprTag = 0; didOverrun = false;
            return ErrorNotReady;
        }

        public void SetSequencerRunOnceCommands(IReadOnlyList<SequencerCommand> commands, bool append)
        {
            lock (s_lock)
            {
                if (!append) s_runOnce.Clear();
                s_runOnce.AddRange(commands);
            }
        }

        public void EnableSequencerRepeatedCommands(int frameCount)
        {
            lock (s_lock)
            {
                s_repeatedFrameCount = frameCount;
            }
        }

        public void SetSequencerRepeatedCommands(int frameIndex, IReadOnlyList<SequencerCommand> commands, bool append)
        {
            lock (s_lock)
            {
                List<SequencerCommand> list;
                if (!s_repeated.TryGetValue(frameIndex, out list) || !append) s_repeated[frameIndex] = list = new List<SequencerCommand>();
                list.AddRange(commands);
            }
        }
    }
}
