/*
 * Carries a request's HTTP method name as text together with its parameters as a
 * ParameterPairList; the constructor sets neither.
 */
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;
using Lantedor.UnitSimulator.Utilities;

namespace Lantedor.UnitSimulator.Http.Commands
{
    public class ParamCommand : Command
    {
        public string HttpMethod { get; set; }

        public ParameterPairList Param { get; set; }

        public ParamCommand(HttpContext context) : base(context)
        {
        }
    }
}
