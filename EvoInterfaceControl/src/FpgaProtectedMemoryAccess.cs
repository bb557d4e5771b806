/*
 * Wraps an FPGA memory accessor and a sequencer accessor and forwards every call to them
 * unchanged, adding one guard. Each list of sequencer commands is scanned before it is forwarded;
 * once any list has held an LprI2C or CtxI2C command, a flag for that sensor stays set for the
 * life of the object. Every later direct read, write or modify on the matching I2C base address
 * logs an error but is still performed. Sequencer limits and EnableSequencerRepeatedCommands pass
 * straight through without any check.
 */
using Quanevik;
using System.Collections.Generic;
using System.Linq;

namespace EvoInterfaceControl
{
    internal class FpgaProtectedMemoryAccess : IFpgaMemoryAccess, IFpgaMemoryAccessReadOnly, ISequencerAccess
    {
        private readonly IFpgaMemoryAccess m_fpgaMemoryAccess;
        private readonly ILog m_log;
        private readonly ISequencerAccess m_sequencerAccess;
        /// <summary>
        /// Sticky flags set by StartCheckingForRegisterAccessBecauseOfSequencerCommands and read by
        /// AssertNoIllegalUnsequencedAccess; no code here ever clears them.
        /// </summary>
        private bool m_i2CSequencerAccessStartedCtx;
        private bool m_i2CSequencerAccessStartedLpr;

        public int SequencerCommandMaximumDelay => m_sequencerAccess.SequencerCommandMaximumDelay;

        public int SequencerMaximumFrameCount => m_sequencerAccess.SequencerMaximumFrameCount;

        public int SequencerMaximumRepeatedSequenceItems => m_sequencerAccess.SequencerMaximumRepeatedSequenceItems;

        public int SequencerMaximumRunOnceSequenceItems => m_sequencerAccess.SequencerMaximumRunOnceSequenceItems;

        public FpgaProtectedMemoryAccess(IFpgaMemoryAccess fpgaMemoryAccess, ISequencerAccess sequencerAccess, ILog log)
        {
            m_fpgaMemoryAccess = fpgaMemoryAccess;
            m_sequencerAccess = sequencerAccess;
            m_log = log;
        }

        public void EnableSequencerRepeatedCommands(int frameCount)
        {
            m_sequencerAccess.EnableSequencerRepeatedCommands(frameCount);
        }

        public void ModifyAddress(uint baseAddress, uint address, uint setBits, uint clrBits)
        {
            // The check only logs, so the modify below still reaches the hardware even when the
            // flag for this base is set.
            AssertNoIllegalUnsequencedAccess(baseAddress);
            m_fpgaMemoryAccess.ModifyAddress(baseAddress, address, setBits, clrBits);
        }

        public uint ReadAddress(uint baseAddress, uint address)
        {
            AssertNoIllegalUnsequencedAccess(baseAddress);
            return m_fpgaMemoryAccess.ReadAddress(baseAddress, address);
        }

        public void SetSequencerRepeatedCommands(int frameIndex, IReadOnlyList<SequencerCommand> commands, bool append)
        {
            // The flags are updated before delegating, so they are set even if the inner sequencer
            // call then throws.
            StartCheckingForRegisterAccessBecauseOfSequencerCommands(commands);
            m_sequencerAccess.SetSequencerRepeatedCommands(frameIndex, commands, append);
        }

        public void SetSequencerRunOnceCommands(IReadOnlyList<SequencerCommand> commands, bool append)
        {
            StartCheckingForRegisterAccessBecauseOfSequencerCommands(commands);
            m_sequencerAccess.SetSequencerRunOnceCommands(commands, append);
        }

        public void WriteAddress(uint baseAddress, uint address, uint value)
        {
            AssertNoIllegalUnsequencedAccess(baseAddress);
            m_fpgaMemoryAccess.WriteAddress(baseAddress, address, value);
        }

        /// <summary>
        /// Only the two I2C base addresses are checked; any other base passes silently. Both checks
        /// run independently, so with both flags set each base still logs at most one message.
        /// </summary>
        private void AssertNoIllegalUnsequencedAccess(uint baseAddress)
        {
            if (m_i2CSequencerAccessStartedLpr && baseAddress == FpgaMemoryAccess.LPR_I2C_BASE)
            {
                LogError("LPR");
            }

            if (m_i2CSequencerAccessStartedCtx && baseAddress == FpgaMemoryAccess.CTX_I2C_BASE)
            {
                LogError("Context");
            }
        }

        private void LogError(string sensorName)
        {
            m_log.LogError(
                Log.LogSource,
                $"Accessing {sensorName} sensor registers via I2C now that sequencer access has been done " +
                $"on them. Dangerous for collision. Use sequencer only!",
                exception: null);
        }

        private void StartCheckingForRegisterAccessBecauseOfSequencerCommands(
            IReadOnlyList<SequencerCommand> commands)
        {
            // OR-ing with the previous value keeps a flag set once it is true. An empty command
            // list leaves both flags unchanged, because Any returns false.
            m_i2CSequencerAccessStartedLpr =
                m_i2CSequencerAccessStartedLpr || commands.Any(
                    c => c.CommandType == SequencerCommandType.LprI2C);
            m_i2CSequencerAccessStartedCtx = m_i2CSequencerAccessStartedCtx || commands.Any(
                c => c.CommandType == SequencerCommandType.CtxI2C);
        }
    }
}
