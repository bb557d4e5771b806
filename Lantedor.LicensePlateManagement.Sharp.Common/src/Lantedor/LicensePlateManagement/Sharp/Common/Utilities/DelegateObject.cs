/*
 * Callback type for handlers that take one object and return nothing.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities
{
    public delegate void DelegateObject(object o);
}
