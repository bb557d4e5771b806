/*
 * Builds the Autofac registrations for the plate reader service and returns them unbuilt, so the
 * caller must call Build before anything can be resolved. Web API controllers are loaded from
 * three assemblies by name, and most managers and watchers are registered as single instances.
 * SignalR hubs are registered by concrete type with property injection so the Autofac SignalR
 * resolver can construct them. An SQLite-backed plates context, a name-keyed factory for plate
 * reader extensions and factory delegates for the plate reader service and the H264 unit complete
 * the set.
 */
using Autofac;
using Autofac.Core;
using Autofac.Integration.SignalR;
using Autofac.Integration.WebApi;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Hubs;
using Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Models;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.PlateReader.Contracts.SecurityCenter.v201309;
using Lantedor.LicensePlateManagement.PlateReader.Extensions;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Common.Proxy;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Ftp;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Http;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Patroller;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.Patroller.v201309;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309.WcfService;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud;
using Lantedor.LicensePlateManagement.PlateReader.DaldeNia;
using Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Entities;
using Lantedor.LicensePlateManagement.PlateReader.HardwareServices;
using Lantedor.LicensePlateManagement.PlateReader.WebService;
using Lantedor.LicensePlateManagement.PlateReader.WebService.Models;
using Lantedor.LicensePlateManagement.PlateReader.WebService.Utilities;
using Lantedor.LicensePlateManagement.Sharp.Common;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi;
using Lantedor.LicensePlateManagement.Sharp.Common.Models;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;
using Sharp.Hal.Emulator;
using Sharp.Infrastructure.Persistence;
using Sharp.H264.Interfaces;
using Sharp.DualH264Streamer;
using System;
using System.Reflection;
using System.ServiceModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    // Lantedor's namespace Lantedor.Network hides a Network class imported at file level: name the class here.
    using Network = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking.Network;

    /// <summary>
    /// Container containing all services
    /// </summary>
    public class ContainerConfiguration
    {
        /// <summary>
        /// Creates a container builder
        /// </summary>
        /// <returns>A container builder</returns>
        public static ContainerBuilder CreateContainer()
        {
            // Every registration below goes into this one builder, and nothing is created until
            // the caller builds it.
            var builder = new ContainerBuilder();
            // Assembly.Load throws if the named assembly cannot be found, so a missing controller
            // assembly stops container setup here. PropertiesAutowired fills the controllers'
            // settable properties as well as their constructor arguments.
            builder.RegisterApiControllers(Assembly.Load("Sharp.Api.Portal")).PropertiesAutowired();
            builder.RegisterApiControllers(Assembly.Load("Sharp.Api.DaldeNia")).PropertiesAutowired();
            builder.RegisterApiControllers(Assembly.Load("Sharp.Api.Integration")).PropertiesAutowired();


            // ExternallyOwned means the container never disposes this shared instance, so whoever
            // obtains it is responsible for its cleanup.
            builder.RegisterType<PlateReaderManager>().As<IPlateReaderManager>().PropertiesAutowired().ExternallyOwned().SingleInstance();
            builder.RegisterType<AssemblyChecker>().As<IAssemblyChecker>();
            builder.RegisterType<NetworkSettingsManager>().As<INetworkSettingsManager>().SingleInstance();
            // Circular dependencies are allowed only through properties, which are set after
            // construction, so those properties are still unset inside the constructor.
            builder.RegisterType<UnitFactory>().As<IUnitFactory>().AsSelf().PropertiesAutowired(PropertyWiringOptions.AllowCircularDependencies);
            builder.RegisterType<Unit>().As<IUnit>().AsSelf().ExternallyOwned().SingleInstance();
            builder.RegisterType<ImageFeedSubscriptionManager>().As<IImageFeedSubscriptionManager>().SingleInstance();
            // AutoActivate creates this singleton as soon as the container is built rather than on
            // first resolve. The same applies to StorageManager and LpmProtocolMediator.
            builder.RegisterType<LpmProtocolManager>().As<ILpmProtocolManager>().SingleInstance().AutoActivate();
            builder.RegisterType<StorageManager>().As<IStorageManager>().SingleInstance().AutoActivate();
            builder.RegisterType<TcpClientFactory>().As<ITcpClientFactory>();
            builder.RegisterType<LpmProtocolMediator>().As<ILpmProtocolMediator>().SingleInstance().AutoActivate();

            // No lifetime is given, so each resolve runs this delegate and returns a new context
            // with its own connection.
            builder.Register<PlatesContext>(c =>
            {
                // The database file path comes from the current hardware abstraction; a path P
                // yields the connection string "Data Source=P".
                var connectionString = string.Format("Data Source={0}", HardwareAbstractionFactory.Current.Files.StoreAndForwardSQLitePath);
                var options = new DbContextOptionsBuilder<PlatesContext>().UseSqlite(connectionString, null).Options;
                var context = new PlatesContext(options);
                // EnsureCreated creates the SQLite database and its schema when they are absent
                // and leaves an existing database as it is. It does not apply migrations.
                context.Database.EnsureCreated();
                return context;
            });

            builder.RegisterType<PlatesRepository>().As<IPlatesRepository>().SingleInstance();
            builder.RegisterType<TcpClientAdapter>().As<ITcpClient>();
            builder.RegisterType<WebUpdater>().As<IWebUpdater>().SingleInstance();
            builder.RegisterType<ReadStreamersManager>().As<IReadStreamersManager>().SingleInstance();
            builder.RegisterType<SpeedEstimationSubscriptionManager>().As<ISpeedEstimationSubscriptionManager>().PropertiesAutowired().SingleInstance();
            // Hubs are registered only by concrete type and without a lifetime, so the resolver
            // creates a fresh hub for each request. Their watcher and manager properties are
            // filled with the shared singletons.
            builder.RegisterType<SpeedEstimationHub>().PropertiesAutowired();
            builder.RegisterType<VehicleDetectionCalibrationWatcher>().As<IVehicleDetectionCalibrationWatcher>().PropertiesAutowired().SingleInstance();
            builder.RegisterType<VehicleDetectionCalibrationHub>().PropertiesAutowired();
            builder.RegisterType<PerformanceWatcher>().As<IPerformanceWatcher>().PropertiesAutowired().SingleInstance();
            builder.RegisterType<PerformanceHub>().PropertiesAutowired();
            builder.RegisterType<LastActivitiesWatcher>().As<ILastActivitiesWatcher>().PropertiesAutowired().SingleInstance();
            builder.RegisterType<LastActivitiesHub>().PropertiesAutowired();
            builder.RegisterType<IoWatcher>().As<IIoWatcher>().PropertiesAutowired().SingleInstance();
            builder.RegisterType<IoHub>().PropertiesAutowired();
            builder.RegisterType<RecoverySubscriptionManager>().As<IRecoverySubscriptionManager>().PropertiesAutowired().SingleInstance();
            builder.RegisterType<RecoveryHub>().PropertiesAutowired();
            builder.RegisterType<LiveReadWatcher>().As<ILiveReadWatcher>().PropertiesAutowired().SingleInstance();
            builder.RegisterType<LiveReadHub>().PropertiesAutowired();
            builder.RegisterType<ImageFeedHub>().PropertiesAutowired();

            // Hubs are resolved through this SignalR resolver; the resolver and the connection
            // manager are each kept as a single shared instance.
            builder.RegisterType<AutofacDependencyResolver>().As<IDependencyResolver>().SingleInstance();
            builder.RegisterType<ConnectionManager>().As<IConnectionManager>().SingleInstance();


            // Register the StoreForwardManager
            builder.RegisterType<StoreForwardManager>().As<IStoreForwardManager>().SingleInstance();

            // Register the plate reader plugins.
            builder.RegisterType<PlateReaderExtensionFactory>().As<IPlateReaderExtensionFactory>();

            // Each extension is registered as itself so the name-keyed factory below can resolve a
            // specific type. It is also registered as IPlateReaderExtension so it appears when all
            // extensions are requested.
            builder.RegisterType<PlateReaderFtpExtension>().AsSelf().As<IPlateReaderExtension>();
            builder.RegisterType<PlateReaderHttpExtension>().AsSelf().As<IPlateReaderExtension>();
            builder.RegisterType<PlateReaderMobileExtension>().AsSelf().As<IPlateReaderExtension>();
            builder.RegisterType<PlateReaderUploadToCloudExtension>().AsSelf().As<IPlateReaderExtension>();
            builder.RegisterType<PlateReaderSecurityCenterExtension>().AsSelf().As<IPlateReaderExtension>();

            // Being registered after the concrete extensions, this delegate becomes the default
            // for IPlateReaderExtension. Callers must pass a typed string parameter, because
            // TypedAs throws when none is supplied. For example, passing the FTP extension's name
            // returns the PlateReaderFtpExtension instance.
            builder.Register<IPlateReaderExtension>((c, p) =>
            {
                // The comparison uses string.Equals with its default ordinal, case-sensitive
                // matching, so a name differing only in case matches nothing.
                var name = p.TypedAs<string>();

                if (name.Equals(SharpExtensions.FtpExtension.Name))
                    return c.Resolve<PlateReaderFtpExtension>();

                if (name.Equals(SharpExtensions.HttpExtension.Name))
                    return c.Resolve<PlateReaderHttpExtension>();

                if (name.Equals(SharpExtensions.UploadToCloudExtension.Name))
                    return c.Resolve<PlateReaderUploadToCloudExtension>();

                if (name.Equals(SharpExtensions.SecurityCenterExtensionAuto.Name))
                    return c.Resolve<PlateReaderSecurityCenterExtension>();

                // The Patroller name maps to the mobile extension type, not to a class named after
                // Patroller.
                if (name.Equals(SharpExtensions.PatrollerExtensionAuto.Name))
                    return c.Resolve<PlateReaderMobileExtension>();

                // An unrecognised name yields null rather than a fallback extension.
                return null;
            }).As<IPlateReaderExtension>();

            builder.RegisterType<Hashing>().As<IHashing>();

            // Register optional plugins.
            builder.RegisterType<PlateReaderWcfService>()
                .AsSelf()
                .As<IPlateReaderWcfService>()
                .As<IPlateReaderFixedExtension>();

            // Registered without a lifetime, so each consumer gets its own adapter.
            builder.RegisterType<UpdateAdapter>().As<IUpdateAdapter>();

            builder.RegisterType<ExternalSystemConnectionManager>().As<IExternalSystemConnectionManager>().PropertiesAutowired();
            // Registered as itself as well as its interface, so it can be resolved by either type.
            builder.RegisterType<ExternalSystemConnection>()
                .AsSelf()
                .As<IExternalSystemConnection>();

            // One Discovery is shared within each lifetime scope, and a separate one is created
            // per child scope.
            builder.RegisterType<Discovery>()
                .As<IDiscovery>()
                .InstancePerLifetimeScope();

            // Register security center specific classes
            builder.RegisterType<PlateReaderSecurityCenterClient>();
            // These two are registered by concrete type only and must be resolved as such.
            builder.RegisterType<SecurityCenterProxy>();

            // Utils
            builder.RegisterType<DiskManagement>().As<IDiskManagement>();

            // Configuration
            builder.RegisterType<FileSystem>().As<IFileSystem>();
            builder.RegisterType<AssemblyChecker>().As<IAssemblyChecker>();
            builder.RegisterType<ConfigurationHelper>().As<IConfigurationHelper>();

            // Register the plate reader service
            builder.Register((c, p) =>
            {
                // The helper is constructed directly here, so this path does not go through the
                // IConfigurationHelper registration above.
                var configurationHelper = new ConfigurationHelper();
                // IHardwareConfiguration must be resolvable from the container, or resolving
                // IPlateReader fails. One PlateReader is shared per lifetime scope.
                var configuration = new PlateReader(c.Resolve<IHardwareConfiguration>(), configurationHelper);

                return configuration;
            }).As<IPlateReader>().InstancePerLifetimeScope();

            builder.RegisterType<SharpLoggerWrapper>().As<IPackageLogger>();

            builder.Register((c, p) =>
            {
                // The MAC address is read again each time an IH264Unit is resolved, since this
                // delegate has no lifetime and runs on every resolve.
                var macAddress = Network.GetMacAddress();
                // The unit receives the MAC address, the fixed value 554, a logger and the
                // hardware configuration, all resolved from the same context.
                var unit = new DualH264Streamer.H264Unit(macAddress, 554, c.Resolve<IPackageLogger>(), c.Resolve<IHardwareConfiguration>());
                // ExternallyOwned means the container never disposes these units; whoever resolves
                // one must dispose it.
                return unit;
            }).As<IH264Unit>().ExternallyOwned();

            // Auto-activated singletons are created only when the caller builds this builder.
            return builder;
        }
    }
}
