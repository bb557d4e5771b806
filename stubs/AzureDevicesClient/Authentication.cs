// Stand-in for the IoT Hub device SDK's authentication and retry types that PlateReader.Extensions' UploadToCloud names.
using System;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Azure.Devices.Client
{
    public interface IAuthenticationMethod
    {
        string DeviceId { get; }
    }

    public sealed class DeviceAuthenticationWithX509Certificate : IAuthenticationMethod
    {
        public DeviceAuthenticationWithX509Certificate(string deviceId, X509Certificate2 certificate)
        {
            DeviceId = deviceId;
            Certificate = certificate;
        }

        public string DeviceId { get; }

        public X509Certificate2 Certificate { get; }
    }

    public interface IRetryPolicy
    {
        bool ShouldRetry(int currentRetryCount, Exception lastException, out TimeSpan retryInterval);
    }

    public sealed class NoRetry : IRetryPolicy
    {
        public bool ShouldRetry(int currentRetryCount, Exception lastException, out TimeSpan retryInterval)
        {
            retryInterval = TimeSpan.Zero;
            return false;
        }
    }
}
