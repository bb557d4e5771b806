/*
 * Forwards a storage query to the command handler as a StorageCommand. The command holds the raw
 * request body and a request kind chosen by the req query parameter. An unknown kind, or any
 * exception while building or forwarding, answers BadRequest.
 */
using System;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Utilities;

namespace Lantedor.UnitSimulator.Http.Cgi
{
    [Cgi("/api/storage.cgi")]
    class StorageCgiHandler : CgiBase
    {
        private const string STORAGE_REQ_NEXTRESULTS = "NextResults";
        private const string STORAGE_REQ_SEQUENCESEARCH = "SequenceSearch";

        public StorageCgiHandler(ICommandHandler commandHandler) : base(commandHandler)
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            var queryParams = new ParameterPairList(context.Request.Url.Query.TrimStart('?'), "&");

            String reqParam = queryParams.GetParamValue("req");
            String body = context.Request.Body;

            try
            {
                StorageCommand cmd = new StorageCommand(context);
                cmd.Content = body;
                // Matching is exact and case-sensitive against SequenceSearch or NextResults.
                if (reqParam == STORAGE_REQ_SEQUENCESEARCH)
                {
                    cmd.Req = StorageCommand.ReqType.SequenceSearch;
                }
                else if (reqParam == STORAGE_REQ_NEXTRESULTS)
                {
                    cmd.Req = StorageCommand.ReqType.NextResults;
                }
                else
                {
                    // Thrown only to reach the shared BadRequest path in the catch.
                    throw new Exception();
                }
                // This call is inside the try, so a failure in the command handler, including a
                // missing handler, is also reported as BadRequest.
                RaiseCommandReceived(cmd);
            }
            catch (Exception)
            {
                context.Response.Status = HttpResponseStatusCodes.BadRequest;
                context.Close();
            }
        }
    }
}
