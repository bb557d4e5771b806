/*
 * Immutable sequencer command holding a target type, a one-byte delay from 0 to 255, an address
 * and a data word.
 */
namespace Quanevik
{
    public class SequencerCommand
    {
        public SequencerCommand(SequencerCommandType commandType, byte delay, uint address, uint data)
        {
            CommandType = commandType;
            Delay = delay;
            Address = address;
            Data = data;
        }

        public SequencerCommandType CommandType { get; }
        public byte Delay { get; }
        public uint Address { get; }
        public uint Data { get; }
    }
}
