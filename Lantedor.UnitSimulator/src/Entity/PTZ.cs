/*
 * Simulates one PTZ entity of a unit. It holds speed values and a pan/tilt/zoom position, and
 * turns PTZ commands received over HTTP into events. OnPtzCommand walks a command's action list
 * and calls the matching setter or method, and each of those raises an event. The constructor
 * subscribes a debug-logging handler to every event, so each call produces a log line through
 * EventLogger whenever something listens to EventLogger. Counts of aux outputs, patterns and
 * presets, and the video input id, are read live from the UnitXMLConfig given at construction.
 * GetPosition answers with a randomly generated position and stores it as the current one.
 */
using System;
using System.Globalization;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Commands;

namespace Lantedor.UnitSimulator.Entity {
    public class PTZ {
        /// <summary>
        /// Last speed values written through the matching properties. Nothing here bounds them, so
        /// they hold whatever integer the command carried.
        /// </summary>
        private int m_focusSpeed;
        private int m_irisSpeed;
        private int m_panSpeed;
        private int m_tiltSpeed;
        private int m_zoomSpeed;

        private readonly UInt32 m_entityNbr;
        /// <summary>
        /// Current position. The Pan, Tilt and Zoom setters in this class replace it with a new
        /// object rather than editing it, so the Position setter's reference check sees each of
        /// their changes.
        /// </summary>
        private PTZPosition m_ptzPosition;
        private UnitXMLConfig m_unitXmlConfig;

        #region Properties

        /// <summary>
        /// Each speed setter stores the value and then invokes its event directly. The
        /// constructor's logging subscription gives every such event a handler, so the invocation
        /// has a target.
        /// </summary>
        public Int32 FocusSpeed { get { return m_focusSpeed; } set { m_focusSpeed = value; FocusSpeedChanged(value); } }
        public Int32 IrisSpeed { get { return m_irisSpeed; } set { m_irisSpeed = value; IrisSpeedChanged(value); } }
        public Int32 PanSpeed { get { return m_panSpeed; } set { m_panSpeed = value; PanSpeedChanged(value); } }
        public Int32 TiltSpeed { get { return m_tiltSpeed; } set { m_tiltSpeed = value; TiltSpeedChanged(value); } }
        public Int32 ZoomSpeed { get { return m_zoomSpeed; } set { m_zoomSpeed = value; ZoomSpeedChanged(value); } }
        public UInt32 EntityNumber { get { return m_entityNbr; } }

        /// <summary>
        /// Looked up on every read. The entity number is cast to Int32 here, while the aux, pattern
        /// and preset lookups below pass the UInt32 unchanged.
        /// </summary>
        public UInt32 VideoInputId {
            get { return m_unitXmlConfig.GetPTZVideoInputId((Int32)EntityNumber); }
        }

        /// <summary>
        /// The setter stores the value and raises PTZPositionEvent only when a handler is attached
        /// and the value is a different object. Assigning the same instance again does nothing. The
        /// event args carry the new position and this entity's number.
        /// </summary>
        public PTZPosition Position { get { return m_ptzPosition; } set {
                if (PTZPositionEvent != null && !ReferenceEquals(m_ptzPosition, value)) {
                    m_ptzPosition = value;
                    PTZPositionEvent(this, new PTZPositionEventArgs() { Position = value, EntityNumber = m_entityNbr });
                }
            }
        }

        /// <summary>
        /// Example: with position (10.5, 20.0, 3), setting Pan = 90 builds a new (90, 20.0, 3)
        /// object. Because it is a new reference, the Position setter stores it and raises
        /// PTZPositionEvent.
        /// </summary>
        public Double Pan {
            get { return Position.Pan; }
            set { var p = Position; Position = new PTZPosition() { Pan = value, Tilt = p.Tilt, Zoom = p.Zoom }; }
        }
        public Double Tilt {
            get { return Position.Tilt; }
            set { var p = Position; Position = new PTZPosition() { Pan = p.Pan, Tilt = value, Zoom = p.Zoom }; }
        }
        public Int32 Zoom {
            get { return Position.Zoom; }
            set { var p = Position; Position = new PTZPosition() { Pan = p.Pan, Tilt = p.Tilt, Zoom = value }; }
        }

        public Int32 NumberOfAux { get { return m_unitXmlConfig.GetPTZNumberOfAux(EntityNumber); } }
        public Int32 NumberOfPattern { get { return m_unitXmlConfig.GetPTZNumberOfPattern(EntityNumber); } }
        public Int32 NumberOfPreset { get { return m_unitXmlConfig.GetPTZNumberOfPreset(EntityNumber); } }
        #endregion

        #region Events

        /// <summary>
        /// These nested delegates are named Action, so inside this class they take that name for
        /// the zero- and two-argument forms. Events declared with one type argument,
        /// Action&lt;Int32&gt;, find no nested match and bind to System.Action&lt;T&gt;.
        /// </summary>
        public delegate void Action();
        public delegate void Action<T1, T2>(T1 arg1, T2 arg2);

        //Logger action
        public event EventHandler<LogArgument> EventLogger = null;

        //Movement Directives (set)
        public event Action<Int32> PanSpeedChanged = null;
        public event Action<Int32> TiltSpeedChanged = null;
        public event Action<Int32> ZoomSpeedChanged = null;
        public event Action<Int32> IrisSpeedChanged = null;
        public event Action<Int32> FocusSpeedChanged = null;

        //Movement Directives (undocumented)
        public event Action GoHomeCalled = null;
        public event Action FlipCalled = null;
        public event Action<PtzAction.MenuCommand> MenuCalled = null;

        //Presets
        public event Action<Int32> GotoPresetCalled = null;
        public event Action<Int32> SetPresetCalled = null;
        public event Action<Int32> ClearPresetCalled = null;

        //User-Triggered Outputs
        public event Action<Int32, Boolean> SetAuxiliairyStateCalled = null;

        //Patterns
        public event Action<Int32> RecordPatternStartCalled = null;
        public event Action<Int32> RecordPatternStopCalled = null;
        public event Action<Int32> RunPatternCalled = null;
        public event Action<Int32> ClearPatternCalled = null;

        //Position
        public event EventHandler PTZPositionEvent = null;
        public event Action GotoAbsolutePositionCalled = null;
        public event Action GotoRelativePositionCalled = null;
        
        #endregion

        /// <summary>
        /// Starts the entity at pan 0, tilt 0, zoom 1. It then hooks a debug logger onto every
        /// event, which also gives the directly invoked events in the methods below at least one
        /// handler.
        /// </summary>
        public PTZ(UInt32 iEntityNbr, UnitXMLConfig unitXmlConfig) {
            m_entityNbr = iEntityNbr;
            m_unitXmlConfig = unitXmlConfig;

            m_ptzPosition = new PTZPosition() { Pan = 0.0, Tilt = 0.00, Zoom = 1 };
            PanSpeedChanged += (i) => Log("PTZ: PanSpeedChanged( " + i + " )", LogArgumentSeverity.Debug);
            TiltSpeedChanged += (i) => Log("PTZ: TiltSpeedChanged( " + i + " )", LogArgumentSeverity.Debug);
            ZoomSpeedChanged += (i) => Log("PTZ: ZoomSpeedChanged( " + i + " )", LogArgumentSeverity.Debug);
            IrisSpeedChanged += (i) => Log("PTZ: IrisSpeedChanged( " + i + " )", LogArgumentSeverity.Debug);
            FocusSpeedChanged += (i) => Log("PTZ: FocusSpeedChanged( " + i + " )", LogArgumentSeverity.Debug);

            GoHomeCalled += () => Log("PTZ: GoHomeCalled", LogArgumentSeverity.Debug);
            FlipCalled += () => Log("PTZ: FlipCalled", LogArgumentSeverity.Debug);
            MenuCalled += (PtzAction.MenuCommand c) => { Log("PTZ: MenuCalled( " + c.ToString() + " )", LogArgumentSeverity.Debug);};

            GotoPresetCalled += (i) => Log("PTZ: GotoPresetCalled( " + i + " )", LogArgumentSeverity.Debug);
            SetPresetCalled += (i) => Log("PTZ: SetPresetCalled( " + i + " )", LogArgumentSeverity.Debug);
            ClearPresetCalled += (i) => Log("PTZ: ClearPresetCalled( " + i + " )", LogArgumentSeverity.Debug);

            SetAuxiliairyStateCalled += (i, f) => Log("PTZ: SetAuxiliairyStateCalled( " + i + ", " + f + " )", LogArgumentSeverity.Debug);
            RecordPatternStartCalled += (i) => Log("PTZ: RecordPatternStartCalled( " + i + " )", LogArgumentSeverity.Debug);
            RecordPatternStopCalled += (i) => Log("PTZ: RecordPatternStopCalled( " + i + " )", LogArgumentSeverity.Debug);
            RunPatternCalled += (i) => Log("PTZ: RunPatternCalled( " + i + " )", LogArgumentSeverity.Debug);
            ClearPatternCalled += (i) => Log("PTZ: ClearPatternCalled( " + i + " )", LogArgumentSeverity.Debug);

            // The args are cast with as. The Position setter always supplies PTZPositionEventArgs,
            // and the handler prints pan and tilt to two decimals.
            PTZPositionEvent += (object s, EventArgs a) => { var p = (a as PTZPositionEventArgs).Position; Log("PTZ: PositionChanged( " + p.Pan.ToString("F2") + ", " + p.Tilt.ToString("F2") + ", " + p.Zoom + " )", LogArgumentSeverity.Debug);};
            GotoAbsolutePositionCalled += () => Log("PTZ: GotoAbsolutePositionCalled", LogArgumentSeverity.Debug);
            GotoRelativePositionCalled += () => Log("PTZ: GotoRelativePositionCalled", LogArgumentSeverity.Debug);
        }

        #region Methods

        /// <summary>
        /// Dispatch the various PTZ command to the corresponding actions.
        /// </summary>
        /// <param name="ptzCommand"> The commands received from the server.</param>
        public void OnPtzCommand(PtzCommand ptzCommand) {
            // Actions run in list order, so later actions see the effects of earlier ones. Only
            // GetPosition fills the reply body, and a second GetPosition overwrites the first.
            // Example: [PanSpeed 5, GetPosition] sets the pan speed, then the reply carries one
            // position line.
            try {
                String responseBody = "";
                foreach (PtzAction ptzAction in ptzCommand.ActionList) {
                    switch (ptzAction.Action) {
                        case PtzAction.ActionType.PanSpeed:
                            PanSpeed = ptzAction.Value;
                            break;
                        case PtzAction.ActionType.TiltSpeed:
                            TiltSpeed = ptzAction.Value;
                            break;
                        case PtzAction.ActionType.ZoomSpeed:
                            ZoomSpeed = ptzAction.Value;
                            break;
                        case PtzAction.ActionType.IrisSpeed:
                            IrisSpeed = ptzAction.Value;
                            break;
                        case PtzAction.ActionType.FocusSpeed:
                            FocusSpeed = ptzAction.Value;
                            break;
                        case PtzAction.ActionType.GoHome:
                            GoHome();
                            break;
                        case PtzAction.ActionType.Flip:
                            Flip();
                            break;
                        case PtzAction.ActionType.GetPosition:
                            responseBody = GetPosition();
                            break;
                        case PtzAction.ActionType.Menu:
                            // The integer value is cast to the MenuCommand enum as is; no range
                            // check is made here.
                            Menu((PtzAction.MenuCommand)ptzAction.Value);
                            break;
                        case PtzAction.ActionType.GotoPreset:
                            GotoPreset(ptzAction.Value);
                            break;
                        case PtzAction.ActionType.SetPreset:
                            SetPreset(ptzAction.Value);
                            break;
                        case PtzAction.ActionType.ClearPreset:
                            ClearPreset(ptzAction.Value);
                            break;
                        case PtzAction.ActionType.SetAuxOn:
                            SetAuxiliairyState(ptzAction.Value, true);
                            break;
                        case PtzAction.ActionType.SetAuxOff:
                            SetAuxiliairyState(ptzAction.Value, false);
                            break;
                        case PtzAction.ActionType.RecPatternStart:
                            RecordPatternStart(ptzAction.Value);
                            break;
                        case PtzAction.ActionType.RecPatternStop:
                            RecordPatternStop(ptzAction.Value);
                            break;
                        case PtzAction.ActionType.RunPattern:
                            RunPattern(ptzAction.Value);
                            break;
                        case PtzAction.ActionType.ClearPattern:
                            ClearPattern(ptzAction.Value);
                            break;
                        case PtzAction.ActionType.GotoAbsolutePosition:
                            GotoAbsolutePosition();
                            break;
                        case PtzAction.ActionType.GotoRelativePosition:
                            GotoRelativePosition();
                            break;
                    }
                }

                //Send Confirmation to the Server
                ptzCommand.Context.Response.Status = HttpResponseStatusCodes.Ok;
                ptzCommand.Context.Response.SetBody(SimulatorHelper.ContentTypeTextPlain, responseBody);

                // Only a non-empty reply is logged, at Info, tagged with the requester's address
                // and the local port it arrived on.
                if (responseBody.Length > 0) {    //Can't log empty strings...
                    string log = "S->C (" + ptzCommand.Context.Request.ReceivedFrom.Address + ":" + ptzCommand.Context.Request.ReceivedOn.Port + "):\r\n" + responseBody;
                    Log(log, LogArgumentSeverity.Info);
                }
                // The context is closed on both the success path and the error path below.
                ptzCommand.Context.Close();
            } catch (Exception ex) {
                // Any exception from an action skips the actions after it. The error is logged
                // with its stack trace and the context is closed without the status being set
                // here.
                string message = string.Format("An error occured while performing a PTZ command : {0}.", ex.Message);
                Log(message, ex.StackTrace, LogArgumentSeverity.Error, ex);
                ptzCommand.Context.Close();
            }
        }

        /// <summary>
        /// Each of these public methods forwards its argument to the matching event. OnPtzCommand
        /// calls them, and other code may call them directly to the same effect.
        /// </summary>
        public void ClearPattern(Int32 patternNumber) {
            ClearPatternCalled(patternNumber);
        }

        public void ClearPreset(Int32 presetNumber) {
            ClearPresetCalled(presetNumber);
        }

        public void Flip() {
            FlipCalled();
        }

        /// <summary>
        /// Builds the reply for a GetPosition action. The position is freshly generated at random
        /// on each call rather than read from the current state, and it then becomes the current
        /// state.
        /// </summary>
        public string GetPosition() {
            string msg = String.Format("PTZ.{0}.Position=", EntityNumber);

            //Random actual PTZ position

            Random random = new Random();
            // Pan falls in [0, 360) and tilt in [0, 180). Zoom falls in 0..99 because the upper
            // bound of Random.Next is exclusive.
            double pan = random.NextDouble() * 360;
            double tilt = random.NextDouble() * 180;
            int zoom = random.Next(0, 100);

            const int roundZoom = 2;
            // Both angles are rounded to two decimals; for example, a pan of 123.4567 becomes
            // 123.46.
            pan = Math.Round(pan, roundZoom);
            tilt = Math.Round(tilt, roundZoom);

            // A new object, so the Position setter stores it and raises PTZPositionEvent, which
            // logs the change.
            Position = new PTZPosition() { Pan = pan, Tilt = tilt, Zoom = zoom };

            // Example: entity 3 with 123.46, 45.1 and 57 yields "PTZ.3.Position=123.46,45.1,57"
            // followed by CRLF. Invariant culture keeps the decimal point a dot, so commas only
            // separate fields.
            msg += pan.ToString(CultureInfo.InvariantCulture) + "," + tilt.ToString(CultureInfo.InvariantCulture) + "," + zoom.ToString(CultureInfo.InvariantCulture) + SimulatorHelper.CRLF;

            return msg;
        }

        public void GoHome() {
            GoHomeCalled();
        }

        public void GotoPreset(Int32 presetNumber) {
            GotoPresetCalled(presetNumber);
        }

        public void Menu(PtzAction.MenuCommand menuCommand) {
            MenuCalled(menuCommand);
        }

        public void RecordPatternStart(Int32 patternNumber) {
            RecordPatternStartCalled(patternNumber);
        }

        public void RecordPatternStop(Int32 patternNumber) {
            RecordPatternStopCalled(patternNumber);
        }

        public void RunPattern(Int32 patternNumber) {
            RunPatternCalled(patternNumber);
        }

        public void SetAuxiliairyState(Int32 auxNumber, Boolean stateToActive) {
            SetAuxiliairyStateCalled(auxNumber, stateToActive);
        }

        public void SetPreset(Int32 presetNumber) {
            SetPresetCalled(presetNumber);
        }

        public void GotoAbsolutePosition() {
            GotoAbsolutePositionCalled();
        }

        public void GotoRelativePosition() {
            GotoRelativePositionCalled();
        }

        /// <summary>
        /// Shorthand for messages that have no details and no exception.
        /// </summary>
        private void Log(string log, LogArgumentSeverity severity) {
            Log(log, string.Empty, severity, null);
        }

        /// <summary>
        /// With no EventLogger subscriber, the message is dropped without error.
        /// </summary>
        protected void Log(string text, string details, LogArgumentSeverity severity, Exception innerException) {
            if (EventLogger != null)
                EventLogger(this, new LogArgument(text, details, severity, innerException));
        }

        #region Helper Classes

        /// <summary>
        /// Event arguments raised when the PTZ position changes.
        /// </summary>
        public class PTZPositionEventArgs : EventArgs {
            /// <summary>
            /// Number of the PTZ entity that raised the change, copied from m_entityNbr.
            /// </summary>
            public UInt32 EntityNumber { get; set; }
            public PTZPosition Position { get; set; }
        }

        /// <summary>
        /// Plain mutable value holder. The PTZ class swaps whole instances rather than changing
        /// fields, which is what makes the reference comparison in Position work.
        /// </summary>
        public class PTZPosition {
            public Double Pan { get; set; }
            public Double Tilt { get; set; }
            public Int32 Zoom { get; set; }

            public PTZPosition() { }
        }

        #endregion Helper Classes

        #endregion Methods
    }
}
