/*
 * Accepts firmware-upgrade requests, turning a start request into a Start command and an upload
 * request into an Upload command. Anything else is answered with 400 Bad Request and the
 * connection is closed. The action is taken from the query text by position, and the HTTP method
 * must match the action. Any exception raised while building or raising the command is logged and
 * also ends in Bad Request.
 */
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;
using Lantedor.UnitSimulator.Http.Commands;

namespace Lantedor.UnitSimulator.Http.Cgi
{
    [Cgi("/api/firmwareupgrade.cgi")]
    internal class FirmwareUpgradeCgiHandler : CgiBase
    {
        private const string START = "start";
        private const string UPLOAD = "upload";

        public FirmwareUpgradeCgiHandler(ICommandHandler commandHandler)
            : base(commandHandler)
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            // The first 8 characters of the query are dropped, and the rest must equal start or
            // upload exactly. A query of 8 characters or fewer becomes empty and falls to the
            // default case, and any extra text after the action also fails the match.
            var query = context.Request.Url.Query.Length >= 8 ? context.Request.Url.Query.Substring(8) : string.Empty;

            var command = new Commands.FirmwareUpgradeCommand(context);

            try
            {
                switch (query)
                {
                    case START:
                        {
                            // Start is accepted only over GET; the upload case below is accepted
                            // only over POST.
                            if (context.Request.Method == HttpMethodTypes.GET)
                                command.Type = Commands.FirmwareUpgradeCommand.ActionType.Start;
                            else
                            {
                                BadRequest(context);
                                return;
                            }
                        }
                        break;

                    case UPLOAD:
                        {
                            if (context.Request.Method == HttpMethodTypes.POST)
                                command.Type = Commands.FirmwareUpgradeCommand.ActionType.Upload;
                            else
                            {
                                BadRequest(context);
                                return;
                            }
                        }
                        break;

                    default:
                        BadRequest(context);
                        return;
                }

                RaiseCommandReceived(command);
            }
            catch (System.Exception e)
            {
                Log(
                    string.Format("An error occured while handling a Fimware Upgrade Command {0}.", e.Message),
                    e.StackTrace,
                    LogArgumentSeverity.Error,
                    e);

                BadRequest(context);
            }
        }

        /// <summary>
        /// Sets status 400 and closes the context. Each caller returns right after, so no command
        /// is raised for that request.
        /// </summary>
        private static void BadRequest(HttpContext context)
        {
            context.Response.Status = HttpResponseStatusCodes.BadRequest;

            context.Close();
        }
    }
}
