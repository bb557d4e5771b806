/*
 * Chooses and builds the host handler for an application's type. Patroller applications get a
 * patroller host. PlateReaderServer and SharpOS applications go through a second choice on the
 * application's runtime type: a PlateReaderApplication yields a mobile Sharp host and anything
 * else a fixed Sharp host. Each builder creates the host object, adds applications to it and wraps
 * it in the matching handler.
 */
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Runtime;

namespace Lantedor.Updater.Handlers.HostHandlers
{
    /// <summary>
    /// Builds <see cref="IHostHandler"/> based on their <see cref="ApplicationType"/>.
    /// </summary>
    public static class HostHandlerFactory
    {
        /// <summary>
        /// Returns a host handler for a given <see cref="ApplicationType"/>.
        /// </summary>
        /// <param name="updaterServiceApplication">descriptor of the updater service</param>
        /// <param name="application">descriptor of the serviced application</param>
        /// <returns>the adequate host handler</returns>
        public static IHostHandler GetHostHandler(UpdaterServiceApplication updaterServiceApplication, Application application, IUpdaterCallback updaterServiceCallback)
        {
            switch (application.Type)
            {
                case ApplicationType.Patroller:
                    return BuildPatrollerHostHandler(updaterServiceApplication, application, updaterServiceCallback);

                case ApplicationType.PlateReaderServer:
                case ApplicationType.SharpOS:
                    return BuildSharpHostHandler(updaterServiceApplication, application, updaterServiceCallback);

                // Any other application type yields null, so callers must check the result before
                // use.
                default:
                    return null;
            }
        }

        private static IHostHandler BuildFixedSharpHostHandler(UpdaterServiceApplication updaterServiceApplication, Application application, IUpdaterCallback updaterCallback)
        {
            FixedSharpHost host;

            host = new FixedSharpHost
            {
                Name = System.Environment.MachineName
            };

            // For a SharpOS application the updater service application is not added to the fixed
            // host; for other types it is added before the serviced application.
            if (application.Type != ApplicationType.SharpOS)
                host.AddApplication(updaterServiceApplication);

            host.AddApplication(application);
            host.UpdateLatestPackageInstalled();

            // In a test environment the serial number gets a dash and the first two characters of
            // a new GUID appended, for example "SN1" becomes something like "SN1-3f", so each
            // build gives a different serial.
            if (application.RunInTestEnvironment)
            {
                host.SerialNumber = host.SerialNumber + "-" + System.Guid.NewGuid().ToString().Substring(0, 2);
            }

            return new FixedSharpHostHandler(
                host,
                updaterServiceApplication,
                application as ClientApplication,
                updaterCallback);
        }

        private static IHostHandler BuildMobileSharpHostHandler(UpdaterServiceApplication updaterServiceApplication, Application application, IUpdaterCallback updaterCallback)
        {
            // we need to attach the updater service to the appropriate host
            var host = new MobileSharpHost { PairingToken = System.Guid.NewGuid() };
            host.AddApplication(updaterServiceApplication);
            host.AddApplication(application);
            host.UpdateLatestPackageInstalled();

            return new MobileSharpHostHandler(host, updaterServiceApplication, application, updaterCallback);
        }

        private static IHostHandler BuildPatrollerHostHandler(UpdaterServiceApplication updaterServiceApplication, Application application, IUpdaterCallback updaterCallback)
        {
            // Like the fixed host, this one is named after the machine; unlike both Sharp
            // builders, UpdateLatestPackageInstalled is not called on it.
            var host = new PatrollerHost{ Name = System.Environment.MachineName };
            host.AddApplication(updaterServiceApplication);
            host.AddApplication(application);

            return new PatrollerHostHandler(host, updaterServiceApplication, application as ClientApplication, updaterCallback);
        }

        private static IHostHandler BuildSharpHostHandler(UpdaterServiceApplication updaterServiceApplication, Application application, IUpdaterCallback updaterCallback)
        {
            // The runtime type test, not application.Type, decides between mobile and fixed, so a
            // PlateReaderServer application that is not a PlateReaderApplication gets a fixed
            // host.
            if (application is PlateReaderApplication)
                return BuildMobileSharpHostHandler(updaterServiceApplication, application, updaterCallback);

            return BuildFixedSharpHostHandler(updaterServiceApplication, application as ClientApplication, updaterCallback);
        }
    }
}
