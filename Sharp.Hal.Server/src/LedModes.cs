/*
 * Keeps a set of boolean state flags, picks one LED display from them by a fixed priority, and
 * writes that display's pattern string to the CMU LED controller. Construction reads the
 * controller's current state and maps it back to a display, then seeds the flags from it. It does
 * not write to the LED at that point. SetLedMode and GetLedMode reach the flags by reflection,
 * using the LedMode member name as the property name. Every write goes through UpdateLed, which
 * recomputes the display from all flags. PlatereaderRunning is static, so every instance reads and
 * changes the same value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static Lantedor.Sharp.Hal.Io.CommandManager;

namespace Lantedor.Sharp.Hal
{
    /// <summary>
    /// Led handling for states
    /// </summary>
    public class LedModes
    {
        /// <summary>
        /// Source tag passed to Log.LogWarning when controller communication throws.
        /// </summary>
        private const string LoggerSource = "Sharp HAL";
        private const string LoggerVerboseSource = "Sharp HAL (Verbose)";
        
        /// <summary>
        /// Each pattern is a 20-character message sent as-is to the controller. ReadStatus also
        /// matches these strings back to a display, so no two patterns may be equal.
        /// </summary>
        private const string Fail3 = "RRRRRRRRRR..........";
        private const string PowerFail = "RRRRRRRRRR...GG.....";
        private const string Fail2 = "RR..RR..RR..........";
        private const string Fail1 = "RR..................";
        private const string Updates = "GG..GG..GG..GG..GG..";
        private const string Locate = "GGGGGGGG..RRRRRRRR..";
        private const string Focus = "GGGG.RRRR.GGGG.RRRR.";
        private const string RunningCovert = "....................";
        private const string RunningVisible = "GGGGGGGGGGGGGGGGGGGG";
        private const string Starting = "GGGGGGGGGG..........";

        public bool OvertempFail { get; private set; }
        public bool PoePlusFail { get; private set; }
        public bool HardwareFail { get; private set; }
        public bool PlatereaderFail { get; private set; }
        public bool NonCriticalFail { get; private set; }
        public bool Updating { get; private set; }
        public bool Locating { get; private set; }
        public bool FocusMode { get; private set; }
        public bool CovertMode { get; private set; }
        /// <summary>
        /// Static, unlike the other flags: SetLedModes or SetLedMode on any instance changes it for
        /// all instances.
        /// </summary>
        public static bool PlatereaderRunning { get; private set; }
        public bool HalStarted { get; private set; }
        
        /// <summary>
        /// One pattern per display. It is read forward by GetLedCode and backward by
        /// GetLedDisplayFromString.
        /// </summary>
        private readonly Dictionary<LedDisplay, string> m_dictLedSquence;

        /// <summary>
        /// Constructor
        /// </summary>
        public LedModes()
        {
            m_dictLedSquence = new Dictionary<LedDisplay, string>
                                   {
                                       { LedDisplay.OverTemperatureShutdown, Fail3},
                                       { LedDisplay.PoePlusVoltageBelowSpecifictation, PowerFail},
                                       { LedDisplay.ComponentFailure, Fail2},
                                       { LedDisplay.ServiceDown,  Fail1},
                                       { LedDisplay.FirmwareUpdate, Updates},
                                       { LedDisplay.Locate, Locate},
                                       { LedDisplay.Focus, Focus},
                                       { LedDisplay.RunningPlateRecognitionCovert, RunningCovert},
                                       { LedDisplay.RunningPlateRecognition,RunningVisible},
                                       { LedDisplay.Starting, Starting}
                                   };

            // Restores the flags from whatever the hardware shows now, so a new instance continues
            // the current display instead of resetting it.
            var status = ReadStatus();
            SetLedModes(status);
        }

        /// <summary>
        /// Get Led Display from the string
        /// </summary>
        /// <param name="ledCode"></param>
        /// <returns></returns>
        private LedDisplay GetLedDisplayFromString(string ledCode)
        {
            // Linear search by value. If no pattern matches, FirstOrDefault gives a default pair,
            // so the result is the LedDisplay member whose value is zero.
            return m_dictLedSquence.FirstOrDefault(x => x.Value == ledCode).Key;
        }

        /// <summary>
        /// Get Led Code from led display
        /// </summary>
        /// <param name="ledDisplay"></param>
        /// <returns></returns>
        private string GetLedCode(LedDisplay ledDisplay)
        {
            // Throws KeyNotFoundException for a display that has no entry. GetLedDisplayFromMode
            // only returns displays that are in the dictionary.
            return m_dictLedSquence[ledDisplay];
        }

        /// <summary>
        /// Maps the enum name to a public property of the same name, with a case-sensitive match.
        /// The private setter is still invoked through reflection. Returns false when no property
        /// matches, otherwise the result of the hardware write.
        /// </summary>
        public bool SetLedMode(LedMode ledMode, bool status)
        {
            // get property
            PropertyInfo property = GetType().GetProperty(ledMode.ToString());
            
            // When the name matches, the flag keeps its new value even if the following LED write
            // fails.
            if (property != null)
            {
                // set property
                property.SetValue(this, status);
                
                // update led
                return UpdateLed();
            }

            return false;
        }

        public bool GetLedMode(LedMode ledMode, out bool status)
        {
            // Callers get false both for an unset flag and for an unknown mode, so they must check
            // the return value to tell these apart.
            status = false;
            
            // get property
            PropertyInfo property = GetType().GetProperty(ledMode.ToString());
            
            if (property != null)
            {
                // Every public property on this class is bool, so the cast holds for any name that
                // matches. The static PlatereaderRunning also reads correctly through this
                // instance.
                status = (bool) property.GetValue(this);
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false only when the controller call throws. The flags are not rolled back in
        /// that case.
        /// </summary>
        public bool UpdateLed()
        {
            // get led Display from the states
            var newLedDisplay = GetLedDisplayFromMode();
            
            // set the led
            return ChangeLedDisplay(newLedDisplay);
        }

        private bool ChangeLedDisplay(LedDisplay ledDisplay)
        {
            var executed = false;

            try
            {
                // A new controller is created on each call, and no controller object is kept
                // between calls.
                var cmuController = new CmuInterfaceControl.LedController();

                // The pattern is written into the user buffer that is not currently active, and
                // then the controller switches to it. This puts the message in place before that
                // buffer is shown. Example: if the state is UserInfo, the write goes to
                // UserWarning. If the state is UserWarning or any other state, the write goes to
                // UserInfo.
                var buffer = cmuController.GetState();

                // alternative buffers and toggle in the cmu
                buffer = buffer == CmuInterfaceControl.LedState.UserInfo
                    ? CmuInterfaceControl.LedState.UserWarning
                    : CmuInterfaceControl.LedState.UserInfo;

                var ledPattern = GetLedCode(ledDisplay);

                cmuController.SetMessage(buffer, ledPattern);

                cmuController.SetState(buffer);

                executed = true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed. The method then returns false.
                Log.LogWarning(LoggerSource, "[ChangeLedDisplay] Cmu communication is failing: " + ex, ex);
            }
            
            return executed;
        }
        
        /// <summary>
        /// Get Led Display from the states of HAL
        /// </summary>
        /// <returns></returns>
        public LedDisplay GetLedDisplayFromMode()
        {
            // SET the new display
            LedDisplay newLedDisplay;

            // The first true flag in this chain wins, so failures take priority over updating,
            // locating, focus and the running modes. Example: PlatereaderFail and Updating are
            // both true and the three flags above are false. PlatereaderFail is skipped because of
            // !Updating, NonCriticalFail is false, and the result is FirmwareUpdate.
            if (OvertempFail)
            {
                newLedDisplay = LedDisplay.OverTemperatureShutdown;
            }
            else if (PoePlusFail)
            {
                newLedDisplay = LedDisplay.PoePlusVoltageBelowSpecifictation;
            }
            else if (HardwareFail)
            {
                newLedDisplay = LedDisplay.ComponentFailure;
            }
            else if (PlatereaderFail && !Updating)
            {
                newLedDisplay = LedDisplay.ComponentFailure;
            }
            else if (NonCriticalFail)
            {
                newLedDisplay = LedDisplay.ServiceDown;
            }
            else if (Updating)
            {
                newLedDisplay = LedDisplay.FirmwareUpdate;
            }
            else if (Locating)
            {
                newLedDisplay = LedDisplay.Locate;
            }
            else if (FocusMode)
            {
                newLedDisplay = LedDisplay.Focus;
            }
            else if (CovertMode)
            {
                newLedDisplay = LedDisplay.RunningPlateRecognitionCovert;
            }
            else if (PlatereaderRunning)
            {
                newLedDisplay = LedDisplay.RunningPlateRecognition;
            }
            else if (HalStarted)
            {
                // HalStarted and the final else give the same display, so with no flags set the
                // result is still Starting.
                newLedDisplay = LedDisplay.Starting;
            }
            else
            {
                newLedDisplay = LedDisplay.Starting;
            }
            
            return newLedDisplay;
        }
        
        /// <summary>
        /// Set the led states of this class
        /// REMARK : This is not changing the led of the hardware
        /// </summary>
        /// <param name="ledDisplay"></param>
        private void SetLedModes(LedDisplay ledDisplay)
        {
            // Sets the flag that produces the given display and clears the higher-priority flags
            // listed in its case, so that GetLedDisplayFromMode chooses this display.
            // Lower-priority flags are left unchanged. Starting from the all-false flags of a new
            // instance, the round trip returns the same display. PoePlusFail is only set here and
            // never cleared.
            switch (ledDisplay)
            {
                case LedDisplay.OverTemperatureShutdown:
                    OvertempFail = true;
                    break;
                case LedDisplay.PoePlusVoltageBelowSpecifictation:
                    OvertempFail = false;
                    PoePlusFail = true;
                    break;
                // Uses PlatereaderFail rather than HardwareFail. It also clears Updating, because
                // GetLedDisplayFromMode ignores PlatereaderFail while Updating is true.
                case LedDisplay.ComponentFailure:
                    OvertempFail = false;
                    HardwareFail = false;
                    PlatereaderFail = true;
                    Updating = false;
                    break;
                case LedDisplay.ServiceDown:
                    OvertempFail = false;
                    HardwareFail = false;
                    PlatereaderFail = false;
                    NonCriticalFail = true;
                    break;
                case LedDisplay.FirmwareUpdate:
                    OvertempFail = false;
                    HardwareFail = false;
                    PlatereaderFail = false;
                    NonCriticalFail = false;
                    Updating = true;
                    break;
                case LedDisplay.Locate:
                    OvertempFail = false;
                    HardwareFail = false;
                    PlatereaderFail = false;
                    NonCriticalFail = false;
                    Updating = false;
                    Locating = true;
                    break;
                // Focus also marks the plate reader as running, so clearing FocusMode later falls
                // through to RunningPlateRecognition or RunningPlateRecognitionCovert.
                case LedDisplay.Focus:
                    OvertempFail = false;
                    HardwareFail = false;
                    PlatereaderFail = false;
                    NonCriticalFail = false;
                    Updating = false;
                    Locating = false;
                    FocusMode = true;
                    PlatereaderRunning = true;
                    break;
                case LedDisplay.RunningPlateRecognitionCovert:
                    OvertempFail = false;
                    HardwareFail = false;
                    PlatereaderFail = false;
                    NonCriticalFail = false;
                    Updating = false;
                    Locating = false;
                    FocusMode = false;
                    CovertMode = true;
                    PlatereaderRunning = true;
                    break;
                case LedDisplay.RunningPlateRecognition:
                    OvertempFail = false;
                    HardwareFail = false;
                    PlatereaderFail = false;
                    NonCriticalFail = false;
                    Updating = false;
                    Locating = false;
                    FocusMode = false;
                    CovertMode = false;
                    PlatereaderRunning = true;
                    break;
                // Starting clears all mode flags, including the static PlatereaderRunning shared
                // with other instances.
                case LedDisplay.Starting:
                    OvertempFail = false;
                    HardwareFail = false;
                    PlatereaderFail = false;
                    NonCriticalFail = false;
                    Updating = false;
                    Locating = false;
                    FocusMode = false;
                    CovertMode = false;
                    PlatereaderRunning = false;
                    HalStarted = true;
                    break;
                default:
                    // Reached for a value with no case. An example is the zero-valued member
                    // returned by an unmatched pattern lookup, when that member is not one of the
                    // cases. In the constructor, this exception escapes construction.
                    throw new ArgumentOutOfRangeException("ledDisplay", ledDisplay, null);
            }
        }
        
        /// <summary>
        /// Read the led states that are from the cmu interface
        /// </summary>
        /// <returns></returns>
        private LedDisplay ReadStatus()
        {
            // Translates the controller's state into a display. It never throws: any communication
            // failure is logged and gives Starting.
            LedDisplay displayState;

            try
            {
                var cmuController = new CmuInterfaceControl.LedController();
            
                CmuInterfaceControl.LedState state = cmuController.GetState();

                switch (state)
                {
                    // An unlit LED is read back as covert plate recognition, whose pattern is all
                    // dots.
                    case CmuInterfaceControl.LedState.Off:
                        displayState = LedDisplay.RunningPlateRecognitionCovert;
                        break;
                    case CmuInterfaceControl.LedState.NetInit:
                        displayState = LedDisplay.Starting;
                        break;
                    case CmuInterfaceControl.LedState.NormalBlink:
                        displayState = LedDisplay.Starting;
                        break;
                    case CmuInterfaceControl.LedState.SoftwareFault:
                        displayState = LedDisplay.ServiceDown;
                        break;
                    case CmuInterfaceControl.LedState.ThermShut:
                        displayState = LedDisplay.OverTemperatureShutdown;
                        break;
                    // Illumination, power and corrupt faults all map to ComponentFailure.
                    // SetLedModes then raises PlatereaderFail.
                    case CmuInterfaceControl.LedState.IllumFault:
                        displayState = LedDisplay.ComponentFailure;
                        break;
                    case CmuInterfaceControl.LedState.PowerFault:
                        displayState = LedDisplay.ComponentFailure;
                        break;
                    case CmuInterfaceControl.LedState.Corrupt:
                        displayState = LedDisplay.ComponentFailure;
                        break;
                    case CmuInterfaceControl.LedState.Locate:
                        displayState = LedDisplay.Locate;
                        break;
                    // For the three user buffers, the stored message text is read and matched
                    // against the pattern table. This is how a pattern written by ChangeLedDisplay
                    // is recognised by a new instance.
                    case CmuInterfaceControl.LedState.UserError:
                        string message1 = cmuController.GetMessage(CmuInterfaceControl.LedState.UserError);
                        displayState = GetLedDisplayFromString(message1);
                        break;
                    case CmuInterfaceControl.LedState.UserWarning:
                        string message2 = cmuController.GetMessage(CmuInterfaceControl.LedState.UserWarning);
                        displayState = GetLedDisplayFromString(message2);
                        break;
                    case CmuInterfaceControl.LedState.UserInfo:
                        string message3 = cmuController.GetMessage(CmuInterfaceControl.LedState.UserInfo);
                        displayState = GetLedDisplayFromString(message3);
                        break;
                    // Any state not listed here falls back to Starting.
                    default:
                        displayState = LedDisplay.Starting;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Starting clears every other flag, so a failed read gives a new instance the
                // lowest-priority state.
                displayState = LedDisplay.Starting;
                Log.LogWarning(LoggerSource, "[ReadStatus] Cmu communication is failing: " + ex, ex);
            }

            return displayState;
        }
    }
}
