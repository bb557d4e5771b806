/*
 * Holds compiled patterns for version constraints of one to four dot-separated numbers: either a
 * range like "1.2-3.4.5", or ">=", "<=" or "=" followed by a single version, such as ">=2.1".
 */
using System.Text.RegularExpressions;

namespace QualaZo.Tools.Cuistot.Common.Constants
{
    public static class VersionFormatConstant
    {
        public static readonly Regex RangeOfVersionFormat = new Regex(@"^(?<minimumVersion>(?:[0-9]+[.]){0,3}[0-9]+)-(?<maxVersion>(?:[0-9]+[.]){0,3}[0-9]+$)", RegexOptions.Compiled);
        public static readonly Regex MoreOrLessOrSpecificVersionFormat = new Regex(@"^(?<condition>(?:>=|<=)|=){1}(?<version>(?:[0-9]+[.]){0,3}[0-9]+$)", RegexOptions.Compiled);
    }
}
