/*
 * Base for commands sent to the command handler, carrying the HTTP context fixed at construction
 * so the receiver can answer the request.
 */
using Lantedor.UnitSimulator.Common.Http;

namespace Lantedor.UnitSimulator.Http.Base
{
    public abstract class Command : ICommand
    {
        public HttpContext Context
        {
            get;
            private set;
        }

        protected Command(HttpContext context)
        {
            Context = context;
        }
    }
}
