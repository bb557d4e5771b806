/*
 * Serves the simulator page. A request with no query string gets an HTML page of forms. A request
 * with a query is turned into one SimulatorCommand: the action parameter picks the command type
 * and which other fields are read. The command is then raised through the base class, and the
 * reply is the same page with a line reporting success or the error. Numbers typed as EntityNbr or
 * ROI are 1-based and are stored 0-based. The response status set before the switch is what tells
 * the code after it whether the action was recognised.
 */
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Utilities;
using System;
using static Lantedor.UnitSimulator.Http.Commands.SimulatorCommand;

namespace Lantedor.UnitSimulator.HTTP.Cgi
{
    /// <summary>
    /// Handling the simulator cgi
    /// </summary>
    [Cgi("/simulator.cgi")]
    internal class SimulatorCgiHandler : CgiBase
    {
        /// <summary>
        /// Page template passed to string.Format, where {0} is the only placeholder and receives
        /// either "" or the last-event span. Any literal brace added to this HTML must be doubled,
        /// or Format throws. Every form sends GET to simulator.cgi, so its input names must match
        /// the GetParamValue keys below.
        /// </summary>
        private readonly string UserForm =
            @"<html>
<head><title></title></head>
<body> {0}
<form method=""GET"" action=""simulator.cgi"">
    <h3>Omnicast events</h3>
    <input type=""radio"" name=""action"" value=""VideoSignalLost"" />VideoSignalLost</br>
    <input type=""radio"" name=""action"" value=""VideoSignalRecovered"" />VideoSignalRecovered</br>
    <input type=""radio"" name=""action"" value=""InputPinOpen"" />InputPinOpen</br>
    <input type=""radio"" name=""action"" value=""InputPinClose"" />InputPinClose</br>
    <input type=""radio"" name=""action"" value=""SerialPortConnectionLost"" />SerialPortConnectionLost</br>

    EntityNbr: <input type=""text"" name=""EntityNbr"" value=""1"" /></br>
    <input type=""submit"" value=""Send"" />
</form>
<form method=""GET"" action=""simulator.cgi"">
    <h3>Motion events</h3>
    <input type=""hidden"" name=""action"" value=""Motion"" />
    EntityNbr: <input type=""text"" name=""EntityNbr"" value=""1"" />
    ROI: <input type=""text"" name=""ROI"" value=""1"" />
    Level: <input type=""text"" name=""Level"" value=""50"" /><br /></br>

    <input type=""submit"" value=""Send"" />
</form>
<form method=""GET"" action=""simulator.cgi"">
    <h3>Video analytics events</h3>
    <input type=""hidden"" name=""action"" value=""VideoAnalyticsEvent"" />
    EntityNbr: <input type=""text"" name=""EntityNbr"" value=""1"" />
    Type: <input type=""text"" name=""Type"" value=""ObjectEntered"" />
    Value: <input type=""text"" name=""Value"" value="""" /></br>
    <input type=""submit"" value=""Send"" />
</form>
<form method=""GET"" action=""simulator.cgi"">
    <h3>Video custom events</h3>
    <input type=""hidden"" name=""action"" value=""CustomEvent"" />
    EntityType: <input type=""text"" name=""EntityType"" value=""VideoInput"" />
    EntityNbr: <input type=""text"" name=""EntityNbr"" value=""1"" />
    Type: <input type=""text"" name=""Type"" value=""SmokeInToaster"" />
    Value: <input type=""text"" name=""Value"" value="""" /></br>
    <input type=""submit"" value=""Send"" />
</form>
<form method=""GET"" action=""simulator.cgi"">
    <h3>StorageEnabled event</h3>
    <input type=""hidden"" name=""action"" value=""StorageEnabledEvent"" />
    State: <input type=""text"" name=""State"" value=""on"" />
    <input type=""submit"" value=""Send"" />
</form>
<form method=""GET"" action=""simulator.cgi"">
    <h3>StorageStatus event</h3>
    <input type=""hidden"" name=""action"" value=""StorageStatusEvent"" />
    Status (ok|full|empty|error): <input type=""text"" name=""Status"" value=""ok"" />
    Reason: <input type=""text"" name=""Reason"" value="""" />
    <input type=""submit"" value=""Send"" />
</form>
<form method=""GET"" action=""simulator.cgi"">
    <h3>Drop Packets</h3>
    <input type=""hidden"" name=""action"" value=""DropPackets"" />
    EntityNbr: <input type=""text"" name=""EntityNbr"" value=""1"" />
    Codec: <input type=""text"" name=""Codec"" value=""h264"" />
    Stream: <input type=""text"" name=""Stream"" value=""1"" /></br>
    Nb Packets: <input type=""text"" name=""Packets"" value=""1"" /></br>
    <input type=""submit"" value=""Send"" />
</form>
<form method=""GET"" action=""simulator.cgi"">
    <h3>Audio alarm events</h3>
    <input type=""hidden"" name=""action"" value=""AudioAlarmEvent"" />
    EntityNbr: <input type=""text"" name=""EntityNbr"" value=""1"" /></br>
    <input type=""radio"" name=""State"" value=""on"" />On
    <input type=""radio"" name=""State"" value=""off"" />Off</br>
    <input type=""submit"" value=""Send"" />
</form>
<form method=""GET"" action=""simulator.cgi"">
    <h3>Tampering events</h3>
    <input type=""hidden"" name=""action"" value=""TamperingEvent"" />
    EntityNbr: <input type=""text"" name=""EntityNbr"" value=""1"" /></br>
    <input type=""radio"" name=""State"" value=""on"" />On
    <input type=""radio"" name=""State"" value=""off"" />Off</br>
    <input type=""submit"" value=""Send"" />
</form>
</body>
</html>";

        /// <summary>
        /// The command handler is only passed on to CgiBase; this class keeps no reference to it.
        /// </summary>
        public SimulatorCgiHandler(ICommandHandler commandHandler)
            : base(commandHandler)
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            // No parameter, present a simple web UI to the user
            if (context.Request.Url.Query.Length <= 0)
            {
                context.Response.Status = HttpResponseStatusCodes.OK;
                // Formatting with "" leaves the status slot empty.
                string notice = string.Format(UserForm, "");
                context.Response.SetBody("text/html", notice);
                // Close ends the response, and return skips the parsing branch.
                context.Close();
                return;
            }
            else
            {
                // Provisional status: the default case replaces it with BadRequest, and any other
                // value after the switch means a known action, which then switches the status to
                // OK.
                context.Response.Status = HttpResponseStatusCodes.NoContent;

                // Drops the leading '?' of the query, then turns '+' back into spaces as form GET
                // encoding sends them. For example, "Type=Object+Entered" becomes "Type=Object
                // Entered".
                string query = context.Request.Url.Query.Substring(1);
                query = query.Replace('+', ' ');
                // Splits the query on "&" into name/value pairs that are looked up by name below.
                ParameterPairList paramList = new ParameterPairList(query, "&");

                SimulatorCommand request = new SimulatorCommand(context);
                // Action names are matched case-sensitively, and anything unmatched falls to
                // default.
                string action = paramList.GetParamValue("action");
                switch (action)
                {
                    // Not offered by the page; it is reached only by a hand-typed query and sets
                    // no payload.
                    case "serialBackdoor":
                        request.Action = ActionType.SerialData;
                        // EntityNbr=1 becomes EntityNumber 0. Parsing runs before the try below,
                        // so a missing or non-numeric value throws out of HandleRequest.
                        request.EntityNumber = Int32.Parse(paramList.GetParamValue("EntityNbr")) - 1;
                        break;

                    case "VideoSignalLost":
                        request.Action = ActionType.VideoSignal;
                        request.EntityNumber = Int32.Parse(paramList.GetParamValue("EntityNbr")) - 1;
                        // Signal lost is sent as 1 and recovered as 0.
                        request.IntValue = 1;
                        break;

                    case "VideoSignalRecovered":
                        request.Action = ActionType.VideoSignal;
                        request.EntityNumber = Int32.Parse(paramList.GetParamValue("EntityNbr")) - 1;
                        request.IntValue = 0;
                        break;

                    case "Motion":
                        request.Action = ActionType.Motion;
                        request.EntityNumber = Int32.Parse(paramList.GetParamValue("EntityNbr")) - 1;
                        // ROI is shifted to 0-based like the entity number, while Level is passed
                        // as typed, for example 50.
                        request.Roi = Int32.Parse(paramList.GetParamValue("ROI")) - 1;
                        request.IntValue = Int32.Parse(paramList.GetParamValue("Level"));
                        break;

                    case "InputPinOpen":
                        request.Action = ActionType.InputPin;
                        request.EntityNumber = Int32.Parse(paramList.GetParamValue("EntityNbr")) - 1;
                        // Open is sent as 0 and close as 1.
                        request.IntValue = 0;
                        break;

                    case "InputPinClose":
                        request.Action = ActionType.InputPin;
                        request.EntityNumber = Int32.Parse(paramList.GetParamValue("EntityNbr")) - 1;
                        request.IntValue = 1;
                        break;

                    case "VideoAnalyticsEvent":
                        request.Action = ActionType.VideoAnalytics;
                        request.EntityNumber = Int32.Parse(paramList.GetParamValue("EntityNbr")) - 1;
                        request.EventType = paramList.GetParamValue("Type");
                        // Value may be empty, since the form's default is "".
                        request.StringValue = paramList.GetParamValue("Value");
                        break;

                    case "CustomEvent":
                        request.Action = ActionType.CustomEvent;
                        request.EntityNumber = Int32.Parse(paramList.GetParamValue("EntityNbr")) - 1;
                        // EntityType is kept as the typed text, for example "VideoInput", and is
                        // not parsed.
                        request.EntityType = paramList.GetParamValue("EntityType");
                        request.EventType = paramList.GetParamValue("Type");
                        request.StringValue = paramList.GetParamValue("Value");
                        break;

                    case "SerialPortConnectionLost":
                        request.Action = ActionType.SerialPortEvent;
                        request.EntityNumber = Int32.Parse(paramList.GetParamValue("EntityNbr")) - 1;
                        // Fixed payload; only EntityNbr comes from the query.
                        request.StringValue = "ConnectionLost";
                        break;

                    case "StorageEnabledEvent":
                        request.Action = ActionType.StorageEnabledEvent;
                        // The StorageEnabled form has no Type field, and no EntityNumber is set
                        // for this action.
                        request.EventType = paramList.GetParamValue("Type");
                        request.StringValue = paramList.GetParamValue("State");
                        break;

                    case "StorageStatusEvent":
                        request.Action = ActionType.StorageStatusEvent;
                        request.EventType = paramList.GetParamValue("Type");
                        request.StringValue = paramList.GetParamValue("Status");
                        // Status text is passed on as typed; the page suggests ok, full, empty or
                        // error, but nothing here enforces it.
                        request.StringReason = paramList.GetParamValue("Reason");
                        break;

                    case "DropPackets":
                        request.Action = ActionType.DropPackets;
                        request.EntityNumber = Int32.Parse(paramList.GetParamValue("EntityNbr")) - 1;
                        request.StringValue = paramList.GetParamValue("Codec");
                        // Stream is not shifted, so Stream=1 stays 1, and the packet count travels
                        // in Roi: Packets=3 gives Roi 3.
                        request.IntValue = Int32.Parse(paramList.GetParamValue("Stream"));
                        request.Roi = Int32.Parse(paramList.GetParamValue("Packets"));
                        break;

                    case "AudioAlarmEvent":
                        request.Action = ActionType.AudioAlarmEvent;
                        request.EntityNumber = Int32.Parse(paramList.GetParamValue("EntityNbr")) - 1;
                        // Only the exact lowercase "on" gives 1; "On", "off" or no radio selected
                        // gives 0.
                        request.IntValue = paramList.GetParamValue("State") == "on" ? 1 : 0;
                        break;

                    case "TamperingEvent":
                        request.Action = ActionType.TamperingEvent;
                        request.EntityNumber = Int32.Parse(paramList.GetParamValue("EntityNbr")) - 1;
                        request.IntValue = paramList.GetParamValue("State") == "on" ? 1 : 0;
                        break;

                    default:
                        // Marks the action as unknown so the block below skips raising a command.
                        context.Response.Status = HttpResponseStatusCodes.BadRequest;
                        break;
                }

                if (context.Response.Status != HttpResponseStatusCodes.BadRequest)
                {
                    string lastCmdTag;
                    try
                    {
                        // Exceptions from raising the command are caught so the page reports the
                        // error instead of failing the request.
                        RaiseCommandReceived(request);
                        // Local time, 24-hour hours followed by the AM/PM designator, for example
                        // "14:05:09 PM".
                        lastCmdTag = "Last event sent " + action + " at " + DateTime.Now.ToString("HH:mm:ss tt");
                    }
                    catch (Exception e)
                    {
                        lastCmdTag = "Failed to send " + action + ". Error: " + e.Message;
                    }

                    // Wrapped in a span with id lastEventSent so the status line can be located in
                    // the returned page.
                    string lastCmd = "<span id=\"lastEventSent\">" + lastCmdTag + "</span>";
                    string notice = string.Format(UserForm, lastCmd);
                    // OK replaces the provisional NoContent because this reply carries a page.
                    context.Response.Status = HttpResponseStatusCodes.OK;
                    context.Response.SetBody("text/html", notice);
                }
                else
                {
                    // BadRequest is kept, with the plain form as body.
                    string notice = string.Format(UserForm, "");
                    context.Response.SetBody("text/html", notice);
                }

                // One Close serves both outcomes of the query branch.
                context.Close();
            }
        }
    }
}
