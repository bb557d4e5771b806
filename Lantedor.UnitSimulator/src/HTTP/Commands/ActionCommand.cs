using System;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Commands
{
    /// <summary>
    /// Impliments the action.cgi request
    /// </summary>
    public class ActionCommand : Command
    {
        /// <summary>
        /// All possible action types that can be differentiated
        /// </summary>
        public enum ActionType
        {
            IDENTIFY,
            REBOOT
        }

        /// <summary>
        /// The type of the last request. 
        /// </summary>
        public ActionType Action { get; set; }

        /// <summary>
        /// Initializes a new instance of <see cref="ActionCommand"/>.
        /// </summary>
        /// <param name="context">The calling context.</param>
        public ActionCommand(HttpContext context)
            :
            base(context)
        {
        }
    }
}
