using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.Updater.Shared.Communication;
using Lantedor.Updater.Shared.Communication.DataContracts;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter
{
	/// <summary>
	/// Manages the deployment of QualaZo 365 components.
	/// </summary>
	public sealed class UpdateAdapter : IUpdateAdapter
	{
		private bool m_disposed;
		private UpdaterServiceClient m_updaterServiceClient;
		private const string SourceName = "Updater Service";

		/// <summary>
		/// Dispose this UpdateAdapter. Call this method if you want to 
		/// properly release the UpdaterServiceClients. When you call
		/// Dispose, the UpdaterServiceClients will be sure to close
		/// themselves cleanly and will release their connections.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		private void Dispose(bool disposing)
		{
			if (m_disposed)
			{
				return;
			}

			m_disposed = true;

			if (disposing == false)
			{
				// Do not execute managed code if called by Finalize, because the order of finalization is undetermined.
				return;
			}

			// Dispose of any local managed resource here:
			m_updaterServiceClient?.Dispose();
		}

		/// <summary>
		/// Only call this function when a pair has been established with SecurityCenter.
		/// </summary>
		public void ConnectUpdaterService(IPEndPoint roleIpEndPoint)
		{
			InitializeUpdaterServiceClient(roleIpEndPoint);
		}

		private static SharpOSApplication BuildSharpOSApplication(IPEndPoint securityCenterIpEndPoint)
		{
			var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetCallingAssembly().Location);

			// Updater Network protocol only uses three digits.
			var version = new Version(new Version(fileVersionInfo.FileVersion).Major,
			                          new Version(fileVersionInfo.FileVersion).Minor,
			                          new Version(fileVersionInfo.FileVersion).Build).ToString();

			return new SharpOSApplication()
			{
				// The folder holding the plate reader's own folder (D:\Qualazo on the unit), where the Deployer installs.
				InstallationPath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)),
				Version = version,
				SecurityCenterEndPoint = securityCenterIpEndPoint
			};
		}

		private void InitializeUpdaterServiceClient(IPEndPoint roleIpEndPoint)
		{
			try
			{
				Log.LogInformation(SourceName, $"Initializing connection to the Updater Service with role IP {roleIpEndPoint}");

				if (m_updaterServiceClient == null)
				{
					var mainApplication = BuildSharpOSApplication(roleIpEndPoint);

					// This method call will create a new UpdaterServiceClient for us.
					var updaterServiceClient = new UpdaterServiceClient(mainApplication);
					updaterServiceClient.Start();
					m_updaterServiceClient = updaterServiceClient;

					Log.LogInformation(SourceName, "Connection to the Updater Service initialized.");
				}

				// If we already have an UpdaterServiceClient, resend greetings.
				else
				{
					ResentGreetingsIfNeeded(roleIpEndPoint);
				}
			}
			catch (Exception exception)
			{
				Log.LogError(SourceName, $"Unable to initialize connection to the UpdaterService: {{0}}", exception);
			}
		}

		private void ResentGreetingsIfNeeded(IPEndPoint roleIpEndPoint)
		{
			if (m_updaterServiceClient == null)
			{
				return;
			}

			var foundMainApplication = m_updaterServiceClient.MainApplication;

			if (foundMainApplication == null)
			{
				return;
			}

			if (!(foundMainApplication is SharpOSApplication sharpOSApplication))
			{
				return;
			}

			var foundSecurityCenterIpAddress = sharpOSApplication.SecurityCenterEndPoint;

			if (foundSecurityCenterIpAddress == null)
			{
				return;
			}

			if (foundSecurityCenterIpAddress.Address.Equals(roleIpEndPoint.Address))
			{
				return;
			}

			sharpOSApplication.SecurityCenterEndPoint = roleIpEndPoint;

			m_updaterServiceClient.Restart();

			Log.LogInformation(SourceName, $"Greetings sent with new role IP {roleIpEndPoint}");
		}
	}
}
