/*
 * Handles requests for the ovready.xml path by raising an OVReadyCommand that carries the request
 * context, without reading any parameters.
 */
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Cgi
{
    [Cgi("/ovready.xml")]
    internal class OVReadyHandler : CgiBase
    {
        public OVReadyHandler(ICommandHandler commandHandler)
            : base(commandHandler)
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            var command = new Commands.OVReadyCommand(context);
            RaiseCommandReceived(command);
        }
    }
}
