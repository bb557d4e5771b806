/*
 * Sends a storage control request to either a recording command or a device command, depending on
 * which enum defines the Command query parameter as a member name. The chosen command gets the
 * request body and the matching input or device number, then is forwarded. Anything else,
 * including a parse failure, answers BadRequest.
 */
using System;
using Lantedor.UnitSimulator.Http.Base;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Utilities;

namespace Lantedor.UnitSimulator.Http.Cgi
{
    [Cgi("/api/storagecontrol.cgi")]
    class StorageControlCgiHandler : CgiBase
    {
        public StorageControlCgiHandler(ICommandHandler commandHandler) : base(commandHandler)
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            try
            {
                // Substring(1) drops the leading question mark. An empty query makes it throw, and
                // the catch turns that into BadRequest.
                var queryParams = new ParameterPairList(context.Request.Url.Query.Substring(1), "&");

                String commandParam = queryParams.GetParamValue("Command");
                String body = context.Request.Body;

                // Enum.IsDefined matches member names exactly, case included, and throws on a null
                // name. The recording enum is checked first, so a name defined in both enums goes
                // to the recording command.
                if (Enum.IsDefined(typeof(StorageRecordingControlCommand.CommandType), commandParam))
                {
                    StorageRecordingControlCommand cmd = new StorageRecordingControlCommand(context);
                    cmd.Content = body;
                    cmd.Type = (StorageRecordingControlCommand.CommandType)Enum.Parse(typeof(StorageRecordingControlCommand.CommandType), commandParam);
                    // VideoInputNum must parse as an integer, or the request is rejected before
                    // anything is forwarded.
                    cmd.InputNum = Int32.Parse(queryParams.GetParamValue("VideoInputNum"));
                    RaiseCommandReceived(cmd);
                }
                else if (Enum.IsDefined(typeof(StorageDeviceControlCommand.CommandType), commandParam))
                {
                    StorageDeviceControlCommand cmd = new StorageDeviceControlCommand(context);
                    cmd.Content = body;
                    cmd.Type = (StorageDeviceControlCommand.CommandType)Enum.Parse(typeof(StorageDeviceControlCommand.CommandType), commandParam);
                    // StorageDeviceNum is parsed the same way, so a missing or non-numeric value
                    // also ends in BadRequest.
                    cmd.DeviceNum = Int32.Parse(queryParams.GetParamValue("StorageDeviceNum"));
                    RaiseCommandReceived(cmd);
                }
                else
                {
                    context.Response.Status = HttpResponseStatusCodes.BadRequest;
                    context.Close();
                }
            }
            catch (Exception)
            {
                context.Response.Status = HttpResponseStatusCodes.BadRequest;
                context.Close();
            }
        }
    }
}
