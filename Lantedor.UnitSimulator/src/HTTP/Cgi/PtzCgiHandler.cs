/*
 * Turns a POST to the PTZ endpoint into one PtzCommand whose ActionList holds an action for each
 * recognised query parameter, in query order, then forwards it to the command handler. A non-POST
 * method, a missing or non-numeric PTZNumber, or a numeric parameter that fails to parse answers
 * BadRequest and closes the context, and nothing is forwarded. On success this handler sets no
 * status and does not close the context; the command carries the context for that.
 */
using System;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Utilities;

namespace Lantedor.UnitSimulator.Http.Cgi
{
    [Cgi("/api/ptz.cgi")]
    class PtzCgiHandler : CgiBase
    {

        /// <summary>
        /// Query parameter names, matched exactly and case-sensitively by the switch below. The
        /// MENU_VALUE constants are the accepted values of the Menu parameter.
        /// </summary>
        const String CLEARPATTERN_PARAMNAME = "ClearPattern";
        const String CLEARPRESET_PARAMNAME = "ClearPreset";
        const String FLIP_PARAMNAME = "Flip";
        const String FOCUSSPEED_PARAMNAME = "FocusSpeed";
        const String GETPOSITION_PARAMNAME = "GetPTZPosition";
        const String GOHOME_PARAMNAME = "GoHome";
        const String GOTOPRESET_PARAMNAME = "GotoPreset";
        const String IRISPEED_PARAMNAME = "IrisSpeed";
        const String MENU_PARAMNAME = "Menu";
        const String MENU_VALUE_DOWN = "down";
        const String MENU_VALUE_ENTER = "enter";
        const String MENU_VALUE_LEFT = "left";
        const String MENU_VALUE_OFF = "off";
        const String MENU_VALUE_ON = "on";
        const String MENU_VALUE_RIGHT = "right";
        const String MENU_VALUE_UP = "up";
        const String PANSPEED_PARAMNAME = "PanSpeed";
        const String PTZNUMBER_PARAMNAME = "PTZNumber";
        const String RECPATTERNSTART_PARAMNAME = "RecPatternStart";
        const String RECPATTERNSTOP_PARAMNAME = "RecPatternStop";
        const String RUNPATTERN_PARAMNAME = "RunPattern";
        const String SETAUXOFF_PARAMNAME = "SetAuxOff";
        const String SETAUXON_PARAMNAME = "SetAuxOn";
        const String SETPRESET_PARAMNAME = "SetPreset";
        const String TILTSPEED_PARAMNAME = "TiltSpeed";
        const String ZOOMSPEED_PARAMNAME = "ZoomSpeed";
        const String GOTOABSOLUTE_PARAMNAME = "GotoAbsolutePosition";
        const String GOTORELATIVE_PARAMNAME = "GotoRelativePosition";

        public PtzCgiHandler(ICommandHandler commandHandler) : base(commandHandler)
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            int ptzNum;
            // Parameters come from the URL query only, after the leading question mark is
            // stripped; the request body is not read.
            var queryParams = new ParameterPairList(context.Request.Url.Query.TrimStart('?'), "&");

            // A null result from Find is treated by the guard below the same as an unparsable
            // number.
            ParameterPair ptzParam = queryParams.Find(PTZNUMBER_PARAMNAME);
            //Check method first and ptzNum parameter
            if (context.Request.Method != HttpMethodTypes.Post || ptzParam == null || !Int32.TryParse(ptzParam.Value, out ptzNum))
            {
                // A wrong method and a bad PTZNumber get the same response, so a client cannot
                // tell them apart from the status alone.
                context.Response.Status = HttpResponseStatusCodes.BadRequest;
                context.Close();
                return;
            }

            // PtzNumber comes from the guard's TryParse; the loop below only appends actions.
            var cmd = new PtzCommand(context) { PtzNumber = ptzNum };

            try
            {
                // Every pair is visited, PTZNumber included; it and any unknown name fall through
                // the switch without adding an action. A parameter repeated in the query adds one
                // action per occurrence, so PanSpeed=5&PanSpeed=-5 yields two PanSpeed actions in
                // that order.
                foreach (ParameterPair param in queryParams)
                {
                    switch (param.Parameter)
                    {
                        // Speed values go through Int32.Parse, so a value such as "fast" or an
                        // out-of-range number throws. The catch below then rejects the whole
                        // request rather than skipping just that action.
                        case PANSPEED_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.PanSpeed, Int32.Parse(param.Value)));
                            break;
                        case TILTSPEED_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.TiltSpeed, Int32.Parse(param.Value)));
                            break;
                        case ZOOMSPEED_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.ZoomSpeed, Int32.Parse(param.Value)));
                            break;
                        case IRISPEED_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.IrisSpeed, Int32.Parse(param.Value)));
                            break;
                        case FOCUSSPEED_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.FocusSpeed, Int32.Parse(param.Value)));
                            break;
                        // GetPTZPosition, GoHome and Flip act as flags: their value, if any, is
                        // ignored.
                        case GETPOSITION_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.GetPosition));
                            break;
                        case GOHOME_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.GoHome));
                            break;
                        case FLIP_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.Flip));
                            break;
                        case MENU_PARAMNAME:
                            // Only the seven listed values, matched case-sensitively, add a Menu
                            // action carrying the MenuCommand as an int. Any other value, such as
                            // Menu=ON, adds nothing and raises no error.
                            switch (param.Value)
                            {
                                case MENU_VALUE_ON:
                                    cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.Menu, (int)PtzAction.MenuCommand.MENU_ON));
                                    break;
                                case MENU_VALUE_OFF:
                                    cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.Menu, (int)PtzAction.MenuCommand.MENU_OFF));
                                    break;
                                case MENU_VALUE_ENTER:
                                    cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.Menu, (int)PtzAction.MenuCommand.MENU_ENTER));
                                    break;
                                case MENU_VALUE_UP:
                                    cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.Menu, (int)PtzAction.MenuCommand.MENU_UP));
                                    break;
                                case MENU_VALUE_DOWN:
                                    cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.Menu, (int)PtzAction.MenuCommand.MENU_DOWN));
                                    break;
                                case MENU_VALUE_LEFT:
                                    cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.Menu, (int)PtzAction.MenuCommand.MENU_LEFT));
                                    break;
                                case MENU_VALUE_RIGHT:
                                    cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.Menu, (int)PtzAction.MenuCommand.MENU_RIGHT));
                                    break;
                            }
                            break;
                        // Preset, aux and pattern parameters carry a numeric index parsed the same
                        // way as the speeds; for example, GotoPreset=3 adds a GotoPreset action
                        // with value 3.
                        case GOTOPRESET_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.GotoPreset, Int32.Parse(param.Value)));
                            break;
                        case SETPRESET_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.SetPreset, Int32.Parse(param.Value)));
                            break;
                        case CLEARPRESET_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.ClearPreset, Int32.Parse(param.Value)));
                            break;
                        case SETAUXON_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.SetAuxOn, Int32.Parse(param.Value)));
                            break;
                        case SETAUXOFF_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.SetAuxOff, Int32.Parse(param.Value)));
                            break;
                        case RECPATTERNSTART_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.RecPatternStart, Int32.Parse(param.Value)));
                            break;
                        case RECPATTERNSTOP_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.RecPatternStop, Int32.Parse(param.Value)));
                            break;
                        case RUNPATTERN_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.RunPattern, Int32.Parse(param.Value)));
                            break;
                        case CLEARPATTERN_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.ClearPattern, Int32.Parse(param.Value)));
                            break;
                        // Absolute and relative moves take no value here, and this switch reads no
                        // coordinate parameters.
                        case GOTOABSOLUTE_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.GotoAbsolutePosition));
                            break;
                        case GOTORELATIVE_PARAMNAME:
                            cmd.ActionList.Add(new PtzAction(PtzAction.ActionType.GotoRelativePosition));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs at Error with the stack trace as details. The partly filled command is
                // discarded, so no actions reach the handler.
                Log(string.Format("An error occured while handling a PTZ command : {0}.", ex.Message), ex.StackTrace, Common.LogArgumentSeverity.Error, ex);
                context.Response.Status = HttpResponseStatusCodes.BadRequest;
                context.Close();
                return;
            }

            // This call sits outside the try block, so an exception from the command handler
            // propagates to the caller instead of producing BadRequest. That includes the
            // NotImplementedException raised when no handler was set.
            RaiseCommandReceived(cmd);
        }
    }
}
