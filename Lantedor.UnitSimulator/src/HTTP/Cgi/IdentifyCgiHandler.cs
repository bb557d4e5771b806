/*
 * Answers an identify request by raising an ActionCommand whose action is IDENTIFY, carrying the
 * request context and without parsing any query parameters.
 */
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Cgi
{
    [Cgi("/api/identify.cgi")]
    internal class IdentifyCgiHandler : CgiBase
    {
        public IdentifyCgiHandler(ICommandHandler commandHandler)
            : base(commandHandler)
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            var command = new Commands.ActionCommand(context);
            command.Action = Commands.ActionCommand.ActionType.IDENTIFY;
            RaiseCommandReceived(command);
        }
    }
}
