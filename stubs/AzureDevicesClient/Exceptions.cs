// Stand-in for the IoT Hub device SDK's exceptions that PlateReader.Extensions' AzureIoTHubTransport sorts into connection states.
using System;

namespace Microsoft.Azure.Devices.Client.Exceptions
{
    public class IotHubException : Exception
    {
        public IotHubException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class DeviceNotFoundException : IotHubException
    {
        public DeviceNotFoundException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class UnauthorizedException : IotHubException
    {
        public UnauthorizedException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class IotHubCommunicationException : IotHubException
    {
        public IotHubCommunicationException(string message, Exception inner = null) : base(message, inner) { }
    }
}
