/*
 * Carries a storage query: Req tells a sequence search (0) from a NextResults request (1), and
 * Content holds the request text.
 */
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Commands
{
    public class StorageCommand : Command
    {
        public enum ReqType
        {
            SequenceSearch = 0,
            NextResults = 1
        }

        public ReqType Req { get; set; }

        public string Content { get; set; }

        public StorageCommand(HttpContext context)
            : base(context)
        {
        }
    }
}
