/*
 * A Command with no members of its own; the request is told apart only by this type.
 */
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Commands
{
    public class UnitConfigCommand : Command
    {
        public UnitConfigCommand(HttpContext context)
            :
            base(context)
        {
        }
    }
}
