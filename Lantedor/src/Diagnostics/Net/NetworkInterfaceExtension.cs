/*
 * Makes an adapter description usable as a single name: slashes and backslashes become underscores
 * and parentheses become square brackets, so "Adapter (A/B)" becomes "Adapter [A_B]".
 */
using System.Net.NetworkInformation;

namespace Lantedor.Diagnostics.Net
{
    public static class NetworkInterfaceExtension
    {
        public static string ParsedDescription(this NetworkInterface networkInterface)
        {
            return networkInterface.Description
                                   .Replace("/", "_")
                                   .Replace(@"\", "_")
                                   .Replace("#", "#")
                                   .Replace("(", "[")
                                   .Replace(")", "]");
        }
    }
}
