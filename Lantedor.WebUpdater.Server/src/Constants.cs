using System;

namespace Lantedor.WebUpdater
{
    internal static class Constants
    {
        public const string InactivityTimeoutKey = "InactivityTimeout";
        public static readonly TimeSpan DefaultInactivityTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        ///     Name of the file to retrieve sharp version
        /// </summary>
        public const string SharpProductFileName = "SharpOSUpdate.version";
    }
}
