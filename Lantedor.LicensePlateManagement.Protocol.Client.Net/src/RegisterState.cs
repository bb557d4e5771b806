/*
 * Registration outcomes with fixed numeric values, including a connection-restart case.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    public enum RegisterState
    {
        Succeeded = 0,
        Failed = 1,
        RestartConnection = 2
    }
}
