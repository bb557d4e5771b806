/*
 * Holds a request's failure state for JSON. SetErrorMessage is the only way to set Failed, and it
 * always sets Failed together with the message.
 */
using Newtonsoft.Json;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Helpers
{
    [JsonObject]
    public class Response : IResponse
    {
        public string ErrorMessage { get; private set; }

        public bool Failed { get; private set; }

        public int HttpErrorCode { get; set; }

        public void SetErrorMessage(string errorMessage)
        {
            Failed = true;
            ErrorMessage = errorMessage;
        }
    }
}
