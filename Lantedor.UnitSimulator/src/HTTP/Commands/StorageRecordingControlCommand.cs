/*
 * Carries a recording-control request for input InputNum: Type selects RecordingState,
 * StartRecording or StopRecording (0, 1, 2), and Content holds accompanying text.
 */
using System;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Commands
{
    public class StorageRecordingControlCommand : Command
    {
        public CommandType Type { get; set; }

        public int InputNum { get; set; }

        public string Content { get; set; }

        public StorageRecordingControlCommand(HttpContext context)
            : base(context)
        {
        }

        public enum CommandType
        {
            RecordingState = 0,
            StartRecording = 1,
            StopRecording = 2
        }
    }
}
