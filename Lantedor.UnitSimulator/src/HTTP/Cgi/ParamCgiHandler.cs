/*
 * Collects configuration parameters from a request and raises them as a ParamCommand together with
 * the HTTP method name. GET requests take their pairs from the query string split on '&', and POST
 * requests take them from the body split on CRLF. Any other method gets 405 Method Not Allowed,
 * the connection is closed and no command is raised.
 */
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Utilities;
using System.Diagnostics;

namespace Lantedor.UnitSimulator.Http.Cgi
{
    [Cgi("/api/param.cgi")]
    internal class ParamCgiHandler : CgiBase
    {
        /// <summary>
        /// Format string whose {0} takes a parameter name, producing a 501 error line for a
        /// parameter that is not supported.
        /// </summary>
        protected const string ParamError = "#error.{0}=501:Parameter is not supported";

        public ParamCgiHandler(ICommandHandler commandHandler)
            : base(commandHandler)
        {
        }

        #region Public Interface

        public override void HandleRequest(HttpContext context)
        {
            ParameterPairList param;
            ParamCommand command;
            switch (context.Request.Method)
            {
                case HttpMethodTypes.GET:
                    param = HandleConfigGET(context);
                    break;

                case HttpMethodTypes.POST:
                    param = HandleConfigPOST(context);
                    break;

                default:
                    context.Response.Status = HttpResponseStatusCodes.MethodNotAllowed;
                    context.Close();
                    return;
            }
            command = new ParamCommand(context);

            // The method is passed as its enum name in text, which is GET or POST on this path.
            command.HttpMethod = context.Request.Method.ToString();
            command.Param = param;

            RaiseCommandReceived(command);
        }

        #endregion

        #region Private Helpers

        private ParameterPairList HandleConfigGET(HttpContext context)
        {
            string query = context.Request.Url.Query.Substring(1);
            var paramList = new ParameterPairList(query, "&");

            return paramList;
        }

        private ParameterPairList HandleConfigPOST(HttpContext context)
        {
            // The raw body is logged at Debug level before it is split into pairs on CRLF line
            // breaks.
            string query = context.Request.Body;
            Log(query, LogArgumentSeverity.Debug);

            var paramList = new ParameterPairList(query, SimulatorHelper.CRLF);

            return paramList;
        }

        #endregion
    }
}
