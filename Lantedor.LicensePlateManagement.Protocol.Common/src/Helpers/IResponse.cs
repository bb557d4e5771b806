/*
 * Exposes a failure flag, an error message and a settable HTTP error code.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Common.Helpers
{
    public interface IResponse
    {
        bool Failed { get; }

        int HttpErrorCode { get; set; }

        string ErrorMessage { get; }
    }
}
