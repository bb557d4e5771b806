/*
 * A Command with no members of its own; only its type and HTTP context describe the request.
 */
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Commands
{
    public class OVReadyCommand : Command
    {
        public OVReadyCommand(HttpContext context)
            :
            base(context)
        {
        }
    }
}
