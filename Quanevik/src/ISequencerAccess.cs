/*
 * Reports the sequencer's limits for delay, frame count and item counts, and loads run-once or
 * per-frame repeated command lists, each load taking an append flag.
 */
using System.Collections.Generic;

namespace Quanevik
{
    public interface ISequencerAccess
    {
        int SequencerCommandMaximumDelay { get; }
        int SequencerMaximumFrameCount { get; }
        int SequencerMaximumRepeatedSequenceItems { get; }
        int SequencerMaximumRunOnceSequenceItems { get; }

        void SetSequencerRunOnceCommands(IReadOnlyList<SequencerCommand> commands, bool append);
        void EnableSequencerRepeatedCommands(int frameCount);
        void SetSequencerRepeatedCommands(int frameIndex, IReadOnlyList<SequencerCommand> commands, bool append);
    }
}
