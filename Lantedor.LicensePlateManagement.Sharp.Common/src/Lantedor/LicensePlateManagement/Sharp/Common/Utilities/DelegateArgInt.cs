/*
 * Callback type for handlers that take one int and return nothing.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities
{
    public delegate void DelegateArgInt(int i);
}
