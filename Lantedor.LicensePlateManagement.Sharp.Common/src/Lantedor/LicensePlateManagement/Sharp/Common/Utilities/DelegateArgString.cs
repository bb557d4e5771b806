/*
 * Callback type for handlers that take one string and return nothing.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities
{
    public delegate void DelegateArgString(string s);
}
