using System;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Commands
{
    /// <summary>
    /// Impliments the simulator.cgi request
    /// </summary>
    public class SimulatorCommand : Command
    {
        /// <summary>
        /// All possible action types that can be differentiated
        /// </summary>
        public enum ActionType
        {
            SerialData,
            VideoSignal,
            Motion,
            InputPin,
            VideoAnalytics,
            CustomEvent,
            SerialPortEvent,
            DropPackets,
            StorageStatusEvent,
            StorageEnabledEvent,
            AudioAlarmEvent,
            TamperingEvent
        }

        /// <summary>
        /// The type of the last request.
        /// </summary>
        public ActionType Action { get; set; }

        /// <summary>
        /// The zero based input number this action refers to.
        /// </summary>
        public int EntityNumber { get; set; }

        /// <summary>
        /// The ROI this refers to.
        /// </summary>
        public int Roi { get; set; }

        /// <summary>
        /// Video analytics and custom events type
        /// </summary>
        public string EventType { get; set; }

        /// <summary>
        /// Custom event entity type
        /// </summary>
        public string EntityType { get; set; }

        /// <summary>
        /// An integer value for the action type
        /// </summary>
        public int IntValue { get; set; }

        /// <summary>
        /// A string value for the action type
        /// </summary>
        public string StringValue { get; set; }

        /// <summary>
        /// A string reason for the action type
        /// </summary>
        public string StringReason { get; set; }

        /// <summary>
        /// Initializes a new instance of <see cref="SimulatorCommand"/>.
        /// </summary>
        /// <param name="context">The calling context.</param>
        public SimulatorCommand(HttpContext context)
            :
            base(context)
        {
        }
    }
}
