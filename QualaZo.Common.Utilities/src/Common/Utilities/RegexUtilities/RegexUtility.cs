/*
 * Checks one piece of text input against a fixed pattern chosen by RegexType. IsValidExpression is
 * the public entry point and maps each enum value to a private check. Each check builds a Regex
 * and, for the patterns it reaches, tests the whole string from start to end.
 */
using System.Text.RegularExpressions;

namespace QualaZo.Common.Utilities.RegexUtilities
{
    /// <summary>
    /// This class executes different Regex associated to differents type of RegexType.
    /// </summary>
    public static class RegexUtility
    {
        #region Static Methods

        /// <summary>
        /// Test a string against a regularexpression.
        /// </summary>
        /// <param name="pRegexType">The type of the regular expression.</param>
        /// <param name="pString">The string to test.</param>
        /// <returns>True if the string is valid</returns>
        public static bool IsValidExpression(RegexType pRegexType, string pString)
        {
            // None, and any value not listed, accept every string. The checks pass pString
            // straight to Regex.IsMatch, which throws ArgumentNullException for null.
            switch (pRegexType)
            {
                default:
                    return true;
                case RegexType.None:
                    return true;
                case RegexType.NonNegativeInt:
                    return IsNonNegativeInt(pString);
                case RegexType.Int:
                    return IsInt(pString);
                case RegexType.LettersOnly:
                    return IsLettersOnly(pString);
                case RegexType.TimeFormat:
                    return IsTimeFormat(pString);
                case RegexType.Ftp:
                    return IsFtp(pString);
                case RegexType.Http:
                    return IsHttp(pString);
                case RegexType.FolderPath:
                    return IsFolderPath(pString);
                case RegexType.FilePath:
                    return IsFilePath(pString);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Test if the string is an int value (negative values allowed).
        /// </summary>
        /// <param name="pString">The string to test.</param>
        /// <returns>True is string is Int</returns>
        private static bool IsInt(string pString)
        {
            // An optional minus followed by digits: -12 and 007 match, while +5, 1.0 and the empty
            // string do not. Only the shape is checked, not whether the value fits in an int.
            var regex = new Regex(@"^-{0,1}[0-9]+$");
            return regex.IsMatch(pString);
        }

        /// <summary>
        /// Test if the string is an integer.
        /// </summary>
        /// <param name="pString">The string to test.</param>
        /// <returns>True if the string is an integer.</returns>
        private static bool IsNonNegativeInt(string pString)
        {
            // Digits only, with no sign: 0 and 42 match, -1 does not.
            var regex = new Regex("^[0-9]+$");
            return regex.IsMatch(pString);
        }

        /// <summary>
        /// Test if a string contains only alphabetical values.
        /// </summary>
        /// <param name="pString">The string to test.</param>
        /// <returns>True if location contains only letters.</returns>
        private static bool IsLettersOnly(string pString)
        {
            // ASCII letters only, so accented letters, digits and spaces all fail.
            var regex = new Regex("^[a-zA-Z]+$");
            return regex.IsMatch(pString);
        }

        /// <summary>
        /// Test if a string is a valid ftp address. 
        /// </summary>
        /// <param name="pString">The string to test.</param>
        /// <returns>True if the string is an ftp address.</returns>
        private static bool IsFtp(string pString)
        {
            var regex = new Regex(
                @"^(ftp://){1}([A-Za-z0-9][A-Za-z0-9\-\.]+[A-Za-z0-9]\.[A-Za-z]{2,})+$");
            //OnlyAlphabeticals or number are letters, hyphen and dots. Must start and end with [A-Za-z0-9] Compulsory after the "ftp://"
            //the last part is compulsory.
            return regex.IsMatch(pString);
        }

        /// <summary>
        /// Test if a string is a valid http address.
        /// </summary>
        /// <param name="pString">The string to test.</param>
        /// <returns>True is the string is an http address.</returns>
        private static bool IsHttp(string pString)
        {
            // The scheme is optional and the host has the same shape as in IsFtp. After it, any
            // run of characters in the octal range \43 to \176, that is # through ~, is allowed,
            // so paths and queries match while spaces do not.
            var regex = new Regex(
            @"^(http://|https://){0,1}[A-Za-z0-9][A-Za-z0-9\-\.]+[A-Za-z0-9]\.[A-Za-z]{2,}[\43-\176]*$");
            //OnlyAlphabeticals or number are letters, hyphen and dots. Must start and end with [A-Za-z0-9] not Compulsory after the "(http://" (optional)
            //the last part is compulsory.
            return regex.IsMatch(pString);
        }

        /// <summary>
        /// Test if a string is a valid TimeFormat (Hours Minutes Seconde).
        /// </summary>
        /// <param name="pString">The string to test.</param>
        /// <returns>True if the string is an time format.</returns>
        private static bool IsTimeFormat(string pString)
        {
            // Needs two digits each for hours, minutes and seconds, as in 09:05:30. Hours go up to
            // 23 and minutes and seconds up to 59; 9:05:30 fails.
            var timeRegex = new Regex(@"^([01]\d|20|21|22|23):([0-5]\d):([0-5]\d)$");
            return timeRegex.IsMatch(pString);
        }

        /// <summary>
        /// Test if location is a Valid Config directory.
        /// </summary>
        /// <param name="pString">The string to test.</param>
        /// <returns>True if the string is correct config directory</returns>
        private static bool IsConfigDirectory(string pString)
        {
            var regex = new Regex(@"^([^\/|:*?<>""]+\)*[^\/|:*?'>""]+.config$");
            return regex.IsMatch(pString);
        }

        /// <summary>
        /// Test if pString is a valid minute.
        /// </summary>
        /// <param name="pString">The string to test.</param>
        /// <returns>True if a string represents a minute.</returns>
        private static bool IsMinute(string pString)
        {
            // One or two digits from 0 to 59, so 7 and 07 match but 60 does not.
            var regex = new Regex(@"^[0-5]?[0-9]{1}$");
            return regex.IsMatch(pString);
        }

        /// <summary>
        /// Test if a string is an american state. 
        /// </summary>
        /// <param name="pString">The string to test.</param>
        /// <returns>True if the string is an american state.</returns>
        private static bool IsAmericanPlateState(string pString)
        {
            var regex = new Regex("AL|AK|AZ|AR|CA|CO|CT|DE|FL|GA|HI|ID|IL|IN|IA|KS|KY|LA|ME|MD|MA|MI|MS|MN|MO|MT|NE|NV|NH|NJ|NM|NY|NC|ND|OH|OK|OR|PA|RI|SC|SD|TN|TX|UT|VT|VA|WA|WV|WI|WY");
            return regex.IsMatch(pString);
        }
        /// <summary>
        /// Test if canadian state is valid.
        /// </summary>
        /// <param name="pString">The string to test.</param>
        /// <returns>True if the string is a canadian state.</returns>
        private static bool IsCanadianPlateState(string pString)
        {
            var regex = new Regex("ON|QC|NS|NB|MB|BC|PE|SK|AB|NL|NT|YT|NU");
            return regex.IsMatch(pString);
        }

        /// <summary>
        /// Test if a string is a valid State (two letters)
        /// </summary>
        /// <param name="pString">The string to test.</param>
        /// <returns>True is string is state.</returns>
        private static bool IsPlateState(string pString)
        {
            // Exactly two uppercase ASCII letters; whether they name a real region is not checked.
            var regex = new Regex("^[A-Z]{2}$");
            return regex.IsMatch(pString);
        }

        /// <summary>
        /// Test if a string is a folder path.
        /// </summary>
        /// <param name="pString">The string to test.</param>
        /// <returns>True if string is folder path.</returns>
        private static bool IsFolderPath(string pString)
        {
            // Only letter and numbers and space(-1) last follow by Double Backslash which represent an folder. 
            var regex = new Regex(@"^[A-Za-z]{1}:(\\{1}[^\\/|:*?<>""]+)+\\$");
            // Needs a drive letter and colon, one or more names that each start with a backslash
            // and contain none of \ / | : * ? < > ", and a closing backslash. So C:\Data\Logs\
            // matches, but C:\Data and C:\ do not.
            return regex.IsMatch(pString);
        }

        /// <summary>
        /// Test if a string is a filepath.
        /// </summary>
        /// <param name="pString">The string to test</param>
        /// <returns>True if string is a filepath</returns>
        private static bool IsFilePath(string pString)
        {
            // Only letter and numbers and space(-1) last follow by Double Backslash which represent an folder. 
            var regex = new Regex( @"^[A-Za-z]{1}:(\\{1}[^\\/|:*?<>""]+)+\.[a-zA-Z]+$");
            // Uses the same drive and folder segments as IsFolderPath, but with no closing
            // backslash and ending in a dot and a run of letters, so C:\Logs\run.txt matches.
            return regex.IsMatch(pString);
        }
        #endregion
    }
}
