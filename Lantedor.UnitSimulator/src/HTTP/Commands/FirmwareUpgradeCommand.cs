/*
 * Carries a firmware upgrade request; Type tells starting the upgrade (0) from uploading (1).
 */
using System;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Commands
{
    public class FirmwareUpgradeCommand : Command
    {
        public ActionType Type { get; set; }

        public FirmwareUpgradeCommand(HttpContext context)
            :
            base(context)
        {
        }

        public enum ActionType
        {
            Start = 0,
            Upload = 1,
        }
    }
}
