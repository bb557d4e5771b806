/*
 * Turns a request on the reboot path into a reboot action command, built from the request context
 * and passed on through the base class's RaiseCommandReceived.
 */
using System;
using Lantedor.UnitSimulator.Http.Base;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Common.Http;

namespace Lantedor.UnitSimulator.Http.Cgi
{
    [Cgi("/api/reboot.cgi")]
    class RebootCgiHandler : CgiBase
    {
        public RebootCgiHandler(ICommandHandler commandHandler) : base(commandHandler)
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            var actionCmd = new ActionCommand(context);
            // The action is set before the command is raised, so whatever receives it sees a
            // reboot rather than the command's default action.
            actionCmd.Action = ActionCommand.ActionType.REBOOT;
            RaiseCommandReceived(actionCmd);
        }
    }
}
