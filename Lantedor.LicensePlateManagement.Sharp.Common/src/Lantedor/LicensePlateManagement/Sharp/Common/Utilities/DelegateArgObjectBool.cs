/*
 * Callback type for handlers that take an object and a bool and return nothing.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities
{
    public delegate void DelegateArgObjectBool(object o, bool b);
}
