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

        // The board this stand-in carries: FPGA binary 3.7.0123, an LPR camera (chip select high,
        // assembly 1) and a context camera (chip select low, assembly 1) on the GPIO0 inputs.
        private const uint FpgaVersionAddress = 0x40008;
        private const uint FpgaVersion = 0x03070123;
        private const uint Gpio0Address = 0x40000;
        private const uint Gpio0InputMask = 0x1000u | 0x2000u | (7u << 9) | (7u << 14);
        private const uint Gpio0Inputs = 0x1000u | (1u << 9) | (1u << 14);

        private static readonly object s_lock = new object();
        private static readonly Dictionary<uint, uint> s_registers = new Dictionary<uint, uint>();
        private static readonly List<SequencerCommand> s_runOnce = new List<SequencerCommand>();
        private static readonly Dictionary<int, List<SequencerCommand>> s_repeated = new Dictionary<int, List<SequencerCommand>>();
        private static GetCountsInfo s_counts;
        private static RingBuffer s_lprRing;
        private static RingBuffer s_ctxRing;
        private static bool s_bufmanEnabled;
        private static uint s_nextPair;
        private static long s_startTicks;
        private static readonly Dictionary<uint, uint> s_lprSensorRegisters = new Dictionary<uint, uint>();
        private static readonly Dictionary<uint, uint> s_ctxSensorRegisters = new Dictionary<uint, uint>();
        private const double FramePeriodTicks = TimeSpan.TicksPerSecond / 30.0;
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
                value = s_registers.TryGetValue(address, out value) ? value : 0u;
                if (address == FpgaVersionAddress)
                    return FpgaVersion;
                if (address == Gpio0Address)
                    return (value & ~Gpio0InputMask) | Gpio0Inputs;
                return value;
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
                s_nextPair = 0;
                s_startTicks = DateTime.UtcNow.Ticks;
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

        /// <summary>
        /// Waits for the next frame (30 per second), writes it into the next buffer of the rings
        /// and returns that buffer's index. The frame is the next file of QUANEVIK_FRAMES (raw
        /// bytes, cut or zero-padded to the buffer size), or else a synthetic gradient that moves
        /// with the frame count.
        /// </summary>
        public int GetPair(out uint bufferIndex, out uint pairId, out uint lag, out int lprTag, out bool didOverrun)
        {
            bufferIndex = 0; pairId = 0; lag = 0; lprTag = 0; didOverrun = false;
            RingBuffer lprRing, ctxRing;
            long due;
            lock (s_lock)
            {
                if (!s_bufmanEnabled || s_lprRing == null) return ErrorNotReady;
                lprRing = s_lprRing;
                ctxRing = s_ctxRing;
                pairId = s_nextPair++;
                due = s_startTicks + (long)(pairId * FramePeriodTicks);
            }
            long wait = due - DateTime.UtcNow.Ticks;
            if (wait > 0) Thread.Sleep(TimeSpan.FromTicks(wait));

            bufferIndex = pairId % (uint)lprRing.Count;
            FillFrame(lprRing[bufferIndex], pairId);
            if (ctxRing != null) FillFrame(ctxRing[bufferIndex], pairId);
            lock (s_lock)
            {
                PlaySequencer(pairId);
                s_counts.DmaXferPairs++;
                s_counts.VdmaFrames++;
            }
            return 0;
        }

        /// <summary>
        /// At each frame the sequencer plays its run-once commands (then forgets them) and, when
        /// enabled, the repeated commands of the frame's slot: FPGA register writes, or sensor
        /// register writes over the LPR and context I2C buses.
        /// </summary>
        private static void PlaySequencer(uint frameNumber)
        {
            IEnumerable<SequencerCommand> commands = s_runOnce.ToList();
            s_runOnce.Clear();
            List<SequencerCommand> repeated;
            if (s_repeatedFrameCount > 0 && s_repeated.TryGetValue((int)(frameNumber % (uint)s_repeatedFrameCount), out repeated))
                commands = commands.Concat(repeated);
            foreach (var command in commands)
            {
                switch (command.CommandType)
                {
                    case SequencerCommandType.LprI2C: s_lprSensorRegisters[command.Address] = command.Data; break;
                    case SequencerCommandType.CtxI2C: s_ctxSensorRegisters[command.Address] = command.Data; break;
                    default: s_registers[command.Address] = command.Data; s_counts.SeqFrmAct++; break;
                }
            }
        }

        private static void FillFrame(byte[] buffer, uint frameNumber)
        {
            string directory = Environment.GetEnvironmentVariable("QUANEVIK_FRAMES");
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                var files = Directory.GetFiles(directory).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                if (files.Length > 0)
                {
                    byte[] data = File.ReadAllBytes(files[frameNumber % files.Length]);
                    Array.Clear(buffer, 0, buffer.Length);
                    Array.Copy(data, buffer, Math.Min(data.Length, buffer.Length));
                    return;
                }
            }
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = (byte)(i + frameNumber);
            }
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
