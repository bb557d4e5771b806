/*
 * Serves requests for the unit configuration document by wrapping the context in a
 * UnitConfigCommand and forwarding it, without reading the request or writing a response here.
 */
using Lantedor.UnitSimulator.Http.Base;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Common.Http;

namespace Lantedor.UnitSimulator.Http.Cgi
{
    [Cgi("/unitconfig.xml")]
    class UnitConfigHandler : CgiBase
    {
        public UnitConfigHandler(ICommandHandler commandHandler) : base(commandHandler)
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            var command = new UnitConfigCommand(context);
            RaiseCommandReceived(command);
        }
    }
}
