/*
 * Carries a control request for storage device DeviceNum; FormatStorage, value 0, is the only
 * CommandType, and Content holds accompanying text.
 */
using System;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Commands
{
    public class StorageDeviceControlCommand : Command
    {
        public CommandType Type { get; set; }

        public int DeviceNum { get; set; }

        public string Content { get; set; }

        public StorageDeviceControlCommand(HttpContext context)
            : base(context)
        {
        }

        public enum CommandType
        {
            FormatStorage = 0
        }
    }
}
