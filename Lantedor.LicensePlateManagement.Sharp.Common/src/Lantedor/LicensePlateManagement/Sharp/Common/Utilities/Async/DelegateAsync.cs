/*
 * Callback type in the async utilities that takes one object and returns nothing.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Async
{
    public delegate void DelegateAsync(object o);
}
