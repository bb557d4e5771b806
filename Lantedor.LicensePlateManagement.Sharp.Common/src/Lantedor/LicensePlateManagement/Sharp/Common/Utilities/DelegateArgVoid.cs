/*
 * Callback type for handlers that take no arguments and return nothing.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities
{
    public delegate void DelegateArgVoid();
}
