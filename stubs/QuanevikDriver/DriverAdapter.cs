/*
 * Stand-in for Quanevik.DriverAdapter, the adapter of the unit's PCIe FPGA kernel driver (BAR
 * registers, I2C controllers, frame sequencer, DMA buffer manager), which can't be had here.
 * Compiled into the Quanevik assembly (Quanevik.csproj). The FPGA is one register file shared by every
 * adapter of the process, with the few parts that answer on their own: the GPIO inputs and
 * version register describing the board, the monitoring registers of a healthy FPGA (status
 * bits, clock counters, exposure delta T, XADC temperature), the two I2C masters with an Aptina AR0134 sensor on
 * each, the HiSPI receivers, the VDMA reset and halted bits. The sequencer keeps the commands it
 * is given and plays them at each frame; the buffer manager fills the ring buffers handed to
 * SetRingBuffer with frames (GetPair), 30 a second, synthetic or read from the files of the
 * QUANEVIK_FRAMES directory (images, png/jpg/bmp, drawn grey at the sensor's size; other files raw
 * bytes of the ring's buffer size; text files skipped), the LPR frame followed by the
 * sensor's embedded data lines (with the board's inputs of $CMU_INPUTS_FILE). Return codes are Win32 error codes, 0 on success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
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

        // The board this stand-in carries: FPGA binary 1.7.2500, an LPR camera (chip select high,
        // assembly 1) and a context camera (chip select low, assembly 1) on the GPIO0 inputs.
        private const uint FpgaVersionAddress = 0x40008;
        private const uint FpgaVersion = 0x01072500;
        private const uint Gpio0Address = 0x40000;
        private const uint LprReceiverStatusAddress = 0x7000C;
        private static readonly uint[] VdmaBases = { 0xC0000, 0xE0000, 0xF0000, 0x100000 };
        private const uint VdmaControl = 0x30;
        private const uint VdmaStatus = 0x34;
        private const uint VdmaControlReset = 0x4;
        private const uint CtxReceiverStatusAddress = 0x6000C;
        private const uint Gpio0InputMask = 0x1000u | 0x2000u | (7u << 9) | (7u << 14);
        private const uint Gpio0Inputs = 0x1000u | (1u << 9) | (1u << 14);

        private static readonly object s_lock = new object();
        // The monitoring registers of a healthy FPGA: status bits (DDR3 calibrated and PLLs locked,
        // active high; no DMA/PCIe errors), the clock counters (200 MHz and 25 MHz), the exposure
        // delta T counter and its min/max (2000 us in 62.5 MHz ticks), the XADC die temperature and
        // its max/min (12-bit readings in the upper bits: about 45, 47 and 42 C). A test writes
        // these registers to make the board unhealthy.
        private const uint StatusBitsAddress = 0xD0000;
        private const uint DeltaTAddress = 0xB0054;
        private const uint DeltaTMinAddress = 0xB0058;
        private const uint DeltaTMaxAddress = 0xB005C;
        private static readonly Dictionary<uint, uint> s_registers = new Dictionary<uint, uint>
        {
            { StatusBitsAddress, 0x0F },
            { 0xB0048, 5078125 },
            { 0xB004C, 2500000 },
            { DeltaTAddress, 125000 },
            { DeltaTMinAddress, 125000 },
            { DeltaTMaxAddress, 125000 },
            { 0xC0200, 2585u << 4 },
            { 0xC0280, 2600u << 4 },
            { 0xC0290, 2560u << 4 },
        };
        private static readonly List<SequencerCommand> s_runOnce = new List<SequencerCommand>();
        private static readonly Dictionary<int, List<SequencerCommand>> s_repeated = new Dictionary<int, List<SequencerCommand>>();
        private static GetCountsInfo s_counts;
        private static RingBuffer s_lprRing;
        private static RingBuffer s_ctxRing;
        private static bool s_bufmanEnabled;
        private static uint s_nextPair;
        private static long s_startTicks;
        // Both cameras carry an Aptina AR0134 (1280x960, chip version register 0x3000, auto
        // exposure window registers 0x3140-0x3146 at their power-on values).
        private static readonly Dictionary<uint, uint> s_lprSensorRegisters = SensorPowerOnRegisters();
        private static readonly Dictionary<uint, uint> s_ctxSensorRegisters = SensorPowerOnRegisters();
        private const int SensorWidth = 1280;
        private const int SensorHeight = 960;
        private const int SensorMetadataBytes = 4 * 2 * SensorWidth;
        private const int ContextPixelBytes = SensorWidth * SensorHeight * 3 / 2;
        private const double ContextFullScaleExposureLines = 400.0;
        private static readonly Dictionary<string, Tuple<DateTime, byte[]>> s_images = new Dictionary<string, Tuple<DateTime, byte[]>>();
        private static readonly I2CBus s_lprI2C = new I2CBus(0x80000, s_lprSensorRegisters);
        private static readonly I2CBus s_ctxI2C = new I2CBus(0x50000, s_ctxSensorRegisters);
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
                if (IsVdmaRegister(address, VdmaStatus))
                {
                    uint control;
                    s_registers.TryGetValue(address - VdmaStatus + VdmaControl, out control);
                    return (control & 1) != 0 ? 0u : 1u;   // halted unless running
                }
                if (address == LprReceiverStatusAddress)
                    return ReceiverStatus(s_lprSensorRegisters);
                if (address == CtxReceiverStatusAddress)
                    return ReceiverStatus(s_ctxSensorRegisters);
                I2CBus bus = FindI2CBus(address);
                if (bus != null)
                    return bus.Read(address - bus.BaseAddress, value);
                if (address == Gpio0Address)
                    return (value & ~Gpio0InputMask) | Gpio0Inputs;
                // Cleared min/max of the exposure delta T take the next frame's measurement.
                if ((address == DeltaTMinAddress || address == DeltaTMaxAddress) && value == 0)
                    return s_registers[DeltaTAddress];
                return value;
            }
        }

        public void WriteAddress(uint address, uint value)
        {
            lock (s_lock)
            {
                // A VDMA's reset bit clears itself once the reset is done.
                if (IsVdmaRegister(address, VdmaControl))
                    value &= ~VdmaControlReset;
                s_registers[address] = value;
                FindI2CBus(address)?.Write(address - FindI2CBus(address).BaseAddress, value);
            }
        }

        /// <summary>
        /// The sensor's HiSPI link as the FPGA receiver sees it: locked while the sensor streams
        /// (reset register 0x301A bit 2) with a HiSPI timing (0x31C0) inside the link's eye,
        /// reporting the frame count, 963 lines and 640 pixel clocks a line.
        /// </summary>
        private static uint ReceiverStatus(Dictionary<uint, uint> sensorRegisters)
        {
            uint reset, timing;
            sensorRegisters.TryGetValue(0x301A, out reset);
            sensorRegisters.TryGetValue(0x31C0, out timing);
            bool locked = (reset & 0x0004) != 0 && timing >= 0x0092 && timing <= 0x016D;
            if (!locked)
                return 0;
            uint frames = (uint)(DateTime.UtcNow.Ticks / (long)FramePeriodTicks) % 255 + 1;
            return frames | (963u << 8) | (640u << 20);
        }

        private static bool IsVdmaRegister(uint address, uint register)
        {
            return Array.IndexOf(VdmaBases, address - register) >= 0;
        }

        private static I2CBus FindI2CBus(uint address)
        {
            if (address >= s_lprI2C.BaseAddress && address < s_lprI2C.BaseAddress + 0x200) return s_lprI2C;
            if (address >= s_ctxI2C.BaseAddress && address < s_ctxI2C.BaseAddress + 0x200) return s_ctxI2C;
            return null;
        }

        /// <summary>
        /// The FPGA's I2C master and the Aptina sensor on it. Words written to the transmit FIFO
        /// are played when the control register gets 1: a word with the start bit (0x100) opens a
        /// transaction to the device address in its low byte (bit 0: read), the next two bytes of a
        /// write set the 16-bit register pointer, the following ones are 16-bit big-endian data
        /// (the pointer steps by 2), 0x200 marks the stop; a read's stop word carries the byte
        /// count, whose bytes go to the receive FIFO. Control bit 2 flushes both FIFOs.
        /// </summary>
        private sealed class I2CBus
        {
            private const uint ControlRegister = 0x100;
            private const uint StatusRegister = 0x104;
            private const uint TransmitFifoRegister = 0x108;
            private const uint ReceiveFifoRegister = 0x10C;
            private const uint TransmitFifoOccupancyRegister = 0x114;
            private const uint ReceiveFifoOccupancyRegister = 0x118;
            private const uint TxFifoEmpty = 0x80;
            private const uint RxFifoEmpty = 0x40;
            private const uint TxStart = 0x100;
            private const uint TxStop = 0x200;

            private readonly List<uint> m_transmitFifo = new List<uint>();
            private readonly Queue<byte> m_receiveFifo = new Queue<byte>();

            public I2CBus(uint baseAddress, Dictionary<uint, uint> sensorRegisters)
            {
                BaseAddress = baseAddress;
                SensorRegisters = sensorRegisters;
            }

            public uint BaseAddress { get; }

            public Dictionary<uint, uint> SensorRegisters { get; }

            public uint Read(uint offset, uint stored)
            {
                switch (offset)
                {
                    case StatusRegister: return TxFifoEmpty | (m_receiveFifo.Count == 0 ? RxFifoEmpty : 0);
                    case ReceiveFifoRegister: return m_receiveFifo.Count > 0 ? m_receiveFifo.Dequeue() : 0u;
                    case TransmitFifoOccupancyRegister: return (uint)m_transmitFifo.Count;
                    case ReceiveFifoOccupancyRegister: return (uint)m_receiveFifo.Count;
                    case 0x20: return 0;
                    default: return stored;
                }
            }

            public void Write(uint offset, uint value)
            {
                if (offset == TransmitFifoRegister)
                {
                    m_transmitFifo.Add(value);
                }
                else if (offset == ControlRegister)
                {
                    if ((value & 0x2) != 0)
                    {
                        m_transmitFifo.Clear();
                        m_receiveFifo.Clear();
                    }
                    else if ((value & 0x1) != 0)
                    {
                        Play();
                    }
                }
            }

            private void Play()
            {
                bool reading = false;
                var bytes = new List<byte>();
                uint pointer = 0;
                foreach (uint word in m_transmitFifo)
                {
                    if ((word & TxStart) != 0)
                    {
                        FinishWrite(bytes, ref pointer);
                        reading = (word & 1) != 0;
                        continue;
                    }
                    if (reading && (word & TxStop) != 0)
                    {
                        for (uint i = 0; i < (word & 0xFF); i += 2)
                        {
                            uint data;
                            SensorRegisters.TryGetValue(pointer + i, out data);
                            m_receiveFifo.Enqueue((byte)(data >> 8));
                            m_receiveFifo.Enqueue((byte)data);
                        }
                        reading = false;
                        continue;
                    }
                    if (word == 0xFF && (bytes.Count == 0))
                        continue;
                    bytes.Add((byte)word);
                    if ((word & TxStop) != 0)
                        FinishWrite(bytes, ref pointer);
                }
                FinishWrite(bytes, ref pointer);
                m_transmitFifo.Clear();
            }

            private void FinishWrite(List<byte> bytes, ref uint pointer)
            {
                if (bytes.Count >= 2)
                {
                    pointer = (uint)(bytes[0] << 8 | bytes[1]);
                    for (int i = 2; i + 1 < bytes.Count; i += 2)
                    {
                        SensorRegisters[pointer + (uint)(i - 2)] = (uint)(bytes[i] << 8 | bytes[i + 1]);
                    }
                }
                bytes.Clear();
            }
        }

        /// <summary>Reads card memory (here the register file) by DMA, 32-bit words little-endian.</summary>
        public int IoctlReadDma(uint offsetAddress, byte[] buffer, out uint actualLength)
        {
            for (int i = 0; i < buffer.Length; i += 4)
            {
                uint word = ReadAddress(offsetAddress + (uint)i);
                for (int b = 0; b < 4 && i + b < buffer.Length; b++)
                    buffer[i + b] = (byte)(word >> (8 * b));
            }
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
        /// and returns that buffer's index. The frame is the next file of QUANEVIK_FRAMES (an image
        /// drawn grey, or raw bytes, cut or zero-padded to the buffer size), or else a synthetic gradient that moves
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
            lock (s_lock)
            {
                if (lprRing[bufferIndex].Length == SensorWidth * SensorHeight + SensorMetadataBytes)
                {
                    WriteEmbeddedData(lprRing[bufferIndex], SensorWidth * SensorHeight, s_lprSensorRegisters);
                    WriteInputPins(lprRing[bufferIndex], SensorWidth * SensorHeight);
                }
                if (ctxRing != null && ctxRing[bufferIndex].Length == ContextPixelBytes + SensorMetadataBytes)
                    FillContextFrame(ctxRing[bufferIndex], s_ctxSensorRegisters);
                else if (ctxRing != null)
                    FillFrame(ctxRing[bufferIndex], pairId);
            }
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

        private static Dictionary<uint, uint> SensorPowerOnRegisters()
        {
            return new Dictionary<uint, uint>
            {
                { 0x3000, 0x2406 }, { 0x3140, 0 }, { 0x3142, 0 }, { 0x3144, SensorWidth }, { 0x3146, SensorHeight }
            };
        }

        /// <summary>
        /// The sensor's embedded data lines before the image: the registers 0x3000-0x312F on the
        /// first line, 0x3136-0x31BF and 0x31D0-0x31FF on the second, each as two 12-bit samples
        /// (high byte, then low byte) carrying a nibble pair, starting 12 bytes into the line.
        /// </summary>
        private static void WriteEmbeddedData(byte[] frame, int metadataOffset, Dictionary<uint, uint> sensorRegisters)
        {
            Array.Clear(frame, metadataOffset, SensorMetadataBytes);
            foreach (var register in sensorRegisters)
            {
                int index;
                uint address = register.Key;
                if (address >= 0x3000 && address <= 0x312F)
                    index = 12 + (int)(address - 0x3000) * 4;
                else if (address >= 0x3136 && address <= 0x31BF)
                    index = 2 * SensorWidth + 12 + (int)(address - 0x3136) * 4;
                else if (address >= 0x31D0 && address <= 0x31FF)
                    index = 2 * SensorWidth + 12 + (int)(138 + address - 0x31D0) * 4;
                else
                    continue;
                if ((address & 1) != 0)
                    continue;
                WriteEmbeddedByte(frame, metadataOffset + index, (byte)(register.Value >> 8));
                WriteEmbeddedByte(frame, metadataOffset + index + 4, (byte)register.Value);
            }
        }

        /// <summary>
        /// The FPGA stamps the unit's two inputs into the LPR frame's header, active low, in bits 5 and 6
        /// of its second data byte. They are the board's inputs as its stand-in reads them: the file
        /// $CMU_INPUTS_FILE, one 0 or 1 per input (input 0 first); without it, both clear.
        /// </summary>
        private static void WriteInputPins(byte[] frame, int metadataOffset)
        {
            var states = new[] { false, false };
            string path = Environment.GetEnvironmentVariable("CMU_INPUTS_FILE");
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                var fields = File.ReadAllText(path).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < states.Length && i < fields.Length; i++)
                    states[i] = fields[i] != "0";
            }
            frame[metadataOffset + 13] |= (byte)((states[0] ? 0 : 0x20) | (states[1] ? 0 : 0x40));
        }

        /// <summary>
        /// A context camera frame as the FPGA colour pipeline delivers it: NV12 pixels of a
        /// gradient scene whose brightness follows the sensor's exposure (coarse integration lines
        /// 0x3012) and gain (analog factor in 0x30B0 bits 4-5, digital 0x305E in 32ths), then the
        /// embedded data lines, then the statistics footer with the green-red histogram (64 bins
        /// of the 8-bit value, one pixel in four) in 10-bit words.
        /// </summary>
        private static void FillContextFrame(byte[] frame, Dictionary<uint, uint> sensorRegisters)
        {
            uint coarse, digitalTest, globalGain;
            sensorRegisters.TryGetValue(0x3012, out coarse);
            sensorRegisters.TryGetValue(0x30B0, out digitalTest);
            sensorRegisters.TryGetValue(0x305E, out globalGain);
            double gain = (1 << (int)((digitalTest >> 4) & 3)) * (globalGain & 0xFF) / 32.0;
            double light = coarse * gain / ContextFullScaleExposureLines;
            var histogram = new int[64];
            for (int y = 0; y < SensorHeight; y++)
            {
                for (int x = 0; x < SensorWidth; x++)
                {
                    double scene = (x + 0.5 * y) / (SensorWidth + 0.5 * SensorHeight);
                    byte luma = (byte)Math.Min(255.0, 255.0 * scene * light);
                    frame[y * SensorWidth + x] = luma;
                    if ((x & 1) == 0 && (y & 1) == 0)
                        histogram[luma >> 2]++;
                }
            }
            for (int i = SensorWidth * SensorHeight; i < ContextPixelBytes; i++)
                frame[i] = 128;

            WriteEmbeddedData(frame, ContextPixelBytes, sensorRegisters);
            int footer = ContextPixelBytes + 2 * 2 * SensorWidth;
            frame[footer] = 0xB0;   // data format 0x0B
            frame[footer + 1] = 0x00;
            WriteFooterWord(frame, footer, 1, 0x1EC);
            for (int bin = 0; bin < histogram.Length; bin++)
            {
                WriteFooterWord(frame, footer, 6 + 2 * bin, histogram[bin] >> 10);
                WriteFooterWord(frame, footer, 7 + 2 * bin, histogram[bin] & 0x3FF);
            }
        }

        private static void WriteFooterWord(byte[] frame, int footer, int wordIndex, int word)
        {
            frame[footer + 2 * wordIndex] = (byte)((word & 0x3F) << 2);
            frame[footer + 2 * wordIndex + 1] = (byte)((word >> 6) & 0x0F);
        }

        private static void WriteEmbeddedByte(byte[] frame, int index, byte value)
        {
            frame[index] = (byte)((value & 0x0F) << 4);
            frame[index + 1] = (byte)(value >> 4);
        }

        private static void FillFrame(byte[] buffer, uint frameNumber)
        {
            string directory = Environment.GetEnvironmentVariable("QUANEVIK_FRAMES");
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                var files = Directory.GetFiles(directory).Where(f => !f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f, StringComparer.Ordinal).ToArray();
                if (files.Length > 0)
                {
                    string file = files[frameNumber % files.Length];
                    byte[] data = IsImage(file) && buffer.Length >= SensorWidth * SensorHeight ? GreyImage(file) : File.ReadAllBytes(file);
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

        private static bool IsImage(string file)
        {
            return new[] { ".png", ".jpg", ".jpeg", ".bmp" }.Contains(Path.GetExtension(file).ToLowerInvariant());
        }

        /// <summary>
        /// The image of a file as the sensor sees it: drawn at the sensor's size, one grey byte a pixel
        /// (kept until the file changes).
        /// </summary>
        private static byte[] GreyImage(string file)
        {
            var time = File.GetLastWriteTimeUtc(file);
            lock (s_images)
            {
                Tuple<DateTime, byte[]> cached;
                if (s_images.TryGetValue(file, out cached) && cached.Item1 == time)
                    return cached.Item2;
            }
            var grey = new byte[SensorWidth * SensorHeight];
            using (var image = Image.FromFile(file))
            using (var bitmap = new Bitmap(SensorWidth, SensorHeight, PixelFormat.Format24bppRgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.DrawImage(image, 0, 0, SensorWidth, SensorHeight);
                var data = bitmap.LockBits(new Rectangle(0, 0, SensorWidth, SensorHeight), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var row = new byte[data.Stride];
                for (int y = 0; y < SensorHeight; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                    for (int x = 0; x < SensorWidth; x++)
                        grey[y * SensorWidth + x] = (byte)((29 * row[3 * x] + 150 * row[3 * x + 1] + 77 * row[3 * x + 2]) >> 8);
                }
                bitmap.UnlockBits(data);
            }
            lock (s_images)
                s_images[file] = Tuple.Create(time, grey);
            return grey;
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
