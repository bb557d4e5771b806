/*
 * How an application hosts its callback service for the updater, read from the application's
 * own configuration: over named pipes (the default) or over TCP on the configured port.
 */
using System;

namespace Lantedor.Updater.Shared.Configuration
{
    public static class ApplicationServiceConfiguration
    {
        public const string UseNamedPipeKey = "UpdaterServiceCallbackUseNamedPipe";
        public const string PortKey = "UpdaterServiceCallbackPort";
        private const int DefaultPort = 8669;

        public static bool IsUsingNamedPipe(System.Configuration.Configuration appConfiguration)
        {
            var setting = appConfiguration == null ? null : appConfiguration.AppSettings.Settings[UseNamedPipeKey];
            bool useNamedPipe;
            return setting == null || !bool.TryParse(setting.Value, out useNamedPipe) || useNamedPipe;
        }

        public static int ReadPort(System.Configuration.Configuration appConfiguration)
        {
            var setting = appConfiguration == null ? null : appConfiguration.AppSettings.Settings[PortKey];
            int port;
            return setting != null && int.TryParse(setting.Value, out port) ? port : DefaultPort;
        }
    }
}
