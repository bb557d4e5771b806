/*
 * Describes one RTP stream request: the action to take plus the destination address and port,
 * added to the entity type and stream fields inherited from StreamCommand.
 */
using Lantedor.UnitSimulator.Common.Http;
using System;
using System.Net;

namespace Lantedor.UnitSimulator.Http.Commands
{
    public class RTPStreamCommand : StreamCommand
    {
        #region Constructors
        public RTPStreamCommand(HttpContext context, EntityType type)
            : base(context)
        {
            Type = type;
            Action = ActionType.start;
            IpAddress = new IPAddress(0);
            Port = 0;
        }
        #endregion

        #region Nested Types

        public enum ActionType
        {
            start,
            stop,
            sendkeyframe,
            keepalive
        };

        #endregion

        #region Properties

        public ActionType Action { get; set; }
        public IPAddress IpAddress { get; set; }
        public ushort Port { get; set; }
        #endregion
    }
}
