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
            InvalidId = 32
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
