/*
 * Declares a Timestamp plus Try-style conversion between ValidationMessage objects and strings;
 * each call returns a Response and passes its result out.
 */
using System;
using Lantedor.LicensePlateManagement.Protocol.Common.Helpers;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Security
{
    public interface IValidationMessage
    {
        DateTime Timestamp { get; }

        Response TryDeserialize(string serializedMessage, out ValidationMessage validationMessage);
        Response TrySerialize(ValidationMessage validationMessage, out string message);
    }
}
