using System;
using System.ComponentModel;

namespace Lantedor.Sharp.Hal.Io
{
    public class CommandManager : IDisposable
    {
        public enum LedDisplay
        {
            Catastrophic_failure,
            PoEPlus_Failure,
            Major_failure,

            Performance_issues_or_minor_failure, 

            Camera_update,
            Locate_camera,
            Focus_mode, 
            Covert_mode,
            Normal_mode,
            Camera_startup,

            // Names of the later LED set, used by the HAL service (Sharp.Hal.Server), its client
            // (Lantedor.Sharp.Hal) and the emulator (Sharp.Hal.Emulator).
            LedOff,
            LiveReady,
            OverTemperatureShutdown,
            PoePlusVoltageBelowSpecifictation,
            ComponentFailure,
            ServiceDown,
            FirmwareUpdate,
            Locate,
            Focus,
            RunningPlateRecognitionCovert,
            RunningPlateRecognition,
            Starting,
        }

        public enum IllumIDType
        {
            NoneInstalled = 0,
            // odd ids are short range, even ids are long range
            Wavelength850nmShortRange = 17,
            Wavelength850nmLongRange = 18,
            Wavelength740nmShortRange = 3,
            Wavelength740nmLongRange = 20,
            Wavelength590nmShortRange = 5,
            Wavelength590nmLongRange = 6,
            Wavelength940nmShortRange = 23,
            Wavelength940nmLongRange = 24,
            InvalidId = 32,

            // Names of the later illuminator id set (Sharp.Hal.Emulator, Sharp.Api.Portal); the module ids below
            // are not given anywhere in the code and only need to be distinct from the ids above.
            IllumIDInvalid = InvalidId,
            IllumID_NoIllum = NoneInstalled,
            IllumID_Modul750V2 = 33,
            IllumID_Modul750V3,
            IllumID_Modul760,
            IllumID_Modul900,
            IllumID_Modul900TEK,
            IllumID_Modul950TS,
            IllumID_ModulA901,
            IllumID_ModulB9,
            IllumID_ModulC,
        }

        public static T ConvertReply<T>(string input)
        {
            var converter = TypeDescriptor.GetConverter(typeof(T));
            try
            {
                return (T)converter.ConvertFromString(input);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        public void Dispose()
        {
        }
    }
}
