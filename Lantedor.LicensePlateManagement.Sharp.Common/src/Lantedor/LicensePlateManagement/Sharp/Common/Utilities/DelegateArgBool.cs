/*
 * Callback type for handlers that take one bool and return nothing.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities
{
    public delegate void DelegateArgBool(bool b);
}
