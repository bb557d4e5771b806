/*
 * Describes the running plate reader to the updater service and returns a started client for it,
 * or null when building or starting fails. BuildUpdaterServiceClient picks one of two application
 * descriptions by the mobile flag, wraps it in an UpdaterServiceClient and calls Start. Every
 * exception on that path, including version parsing errors inside the builders, is logged and
 * turned into a null result, so callers must check for null. Each builder prefers the upgrade
 * version found in the application base directory and falls back to the calling assembly's file
 * version.
 */
using System;
using System.Net;
using System.Reflection;
using Log = Lantedor.LicensePlateManagement.Logger.Log;
using Lantedor.Updater.Shared.Communication;
using System.Diagnostics;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions
{
    public static class UpdaterServiceClientBuilder
    {
        private const string SourceName = "Patroller Extension";

        /// <summary>
        /// Builds an <see cref="UpdaterServiceClient"/>.
        /// </summary>
        /// <param name="mobile">true for the plate reader of a mobile Sharp (the Patroller extension), which its Patroller pairs with.</param>
        /// <returns>The built <see cref="UpdaterServiceClient"/>.</returns>
        public static UpdaterServiceClient BuildUpdaterServiceClient(bool mobile = false)
        {
            UpdaterServiceClient updaterServiceClient = null;

            try
            {
                // The non-mobile description is given IPAddress.None with port 0 as its security
                // center end point, so no real security center address is supplied from here.
                var sharpOsApplication = mobile ? BuildMobilePlateReaderApplication() : BuildSharpOSApplication(new IPEndPoint(IPAddress.None, 0));

                updaterServiceClient = new UpdaterServiceClient(sharpOsApplication);
                updaterServiceClient.Start();
            }
            catch (Exception ex)
            {
                Log.LogError(SourceName, "Unable to create a proxy of UpdaterService.", ex);
                // A client that was constructed but whose Start threw is dropped rather than
                // returned, so a non-null result always means Start completed without an
                // exception.
                updaterServiceClient = null;
            }

            return updaterServiceClient;
        }

        private static Application BuildFirmwareApplication()
        {
            var upgradeVersion = UpdateFile.FindUpgradeVersion(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, ApplicationType.SharpFirmware);
            var assemblyName = Assembly.GetEntryAssembly().GetName();
            if (string.IsNullOrEmpty(upgradeVersion))
            {
                upgradeVersion = new Version(assemblyName.Version.Major, assemblyName.Version.Minor, assemblyName.Version.Build).ToString();
            }
            var sharpFirmwareApplication = new SharpFirmwareApplication();
            sharpFirmwareApplication.InstallationPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            sharpFirmwareApplication.Version = upgradeVersion;
            return sharpFirmwareApplication;
        }

        private static Application BuildSharpOSApplication(IPEndPoint securityCenterIpEndPoint)
        {
            var upgradeVersion = UpdateFile.FindUpgradeVersion(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, ApplicationType.SharpOS);
            // Version(string) throws if the file version is null or not in dotted numeric form;
            // that exception reaches the catch in BuildUpdaterServiceClient and yields a null
            // client.
            var assemblyVersion = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).FileVersion);

            if (string.IsNullOrEmpty(upgradeVersion))
            {
                upgradeVersion = new Version(assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build).ToString();
            }
            var sharpOsApplication = new SharpOSApplication();
            // Unlike the mobile description, the installation path here is a fixed drive path
            // rather than the application base directory.
            sharpOsApplication.InstallationPath = @"D:\Qualazo";
            sharpOsApplication.Version = upgradeVersion;
            sharpOsApplication.SecurityCenterEndPoint = securityCenterIpEndPoint;

            return sharpOsApplication;
        }

        private static Application BuildMobilePlateReaderApplication()
        {
            // Uses the same SharpOS application type for the upgrade lookup as the non-mobile
            // builder, and falls back to the three-part assembly version in the same way.
            var upgradeVersion = UpdateFile.FindUpgradeVersion(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, ApplicationType.SharpOS);
            var assemblyVersion = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location).FileVersion);

            if (string.IsNullOrEmpty(upgradeVersion))
            {
                upgradeVersion = new Version(assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build).ToString();
            }
            var mobilePlateReaderApplication = new PlateReaderApplication();
            mobilePlateReaderApplication.InstallationPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            mobilePlateReaderApplication.Version = upgradeVersion;
            // Only the mobile description sets the command line, the dependent service and
            // RunAsService; the SharpOS description leaves them unset.
            mobilePlateReaderApplication.CommandLine = "LantedorPlateReader";
            mobilePlateReaderApplication.ServicesDependencies = "LantedorLogger";
            mobilePlateReaderApplication.RunAsService = true;
            return mobilePlateReaderApplication;
        }
    }
}
