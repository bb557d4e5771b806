/*
 * Callback type for handlers that receive one EventArgMessage and return nothing.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities
{
    public delegate void DelegateMessage(EventArgMessage e);
}
