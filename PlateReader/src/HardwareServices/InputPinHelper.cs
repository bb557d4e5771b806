using System;
using System.Globalization;

namespace Lantedor.LicensePlateManagement.PlateReader.HardwareServices
{
    /// <summary>
    /// Utility class to convert an input pin name to its number representation and vice versa.
    /// </summary>
    public static class InputPinHelper
    {
        /// <summary>
        /// The auxiliary inputs, by name.
        /// </summary>
        public enum AuxInputs
        {
            A,
            B
        }

        /// <summary>
        /// Converts an input pin name to a number.
        /// </summary>
        /// <param name="name">Name of the input pin</param>
        /// <returns>Number of the input pin</returns>
        public static int InputNameToNumber( string name )
        {
            var nameChar = name[ 0 ];
            var number = nameChar - 'A' + 1;
            return number;
        }

        /// <summary>
        /// Converts an input pin number to a name.
        /// </summary>
        /// <param name="number">Input pin number</param>
        /// <returns>Name of the input pin</returns>
        public static string InputNumberToName( int number )
        {
            var nameChar = 'A' + number - 1;
            return Convert.ToChar( nameChar ).ToString( CultureInfo.InvariantCulture );
        }
    }
}
