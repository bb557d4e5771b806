/*
 * Reads and changes the state of Windows services through ServiceController and converts its
 * status into the ServiceStatus values that ServiceData carries. Status queries go through one
 * per-name method, which the enumerable overload calls lazily while dropping names that fail.
 * Start and stop first wait for any pending transition to settle, refreshing the cached status
 * between checks. They then send the command and wait up to 60 seconds. No public method throws;
 * failures are logged through the shared Logger and end in null or a plain return.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Lantedor.Updater.Shared.Diagnostics;

namespace Lantedor.WebUpdater.Helpers
{
	public class ServiceData
	{
		public string DisplayName { get; set; }
		public string ServiceName { get; set; }
		public ServiceStatus ServiceStatus { get; set; }
	}

	public class ServiceManager
	{
		private const string SourceName = nameof(ServiceManager);

		private string m_sourcename = SourceName;

		public ServiceManager(string loggerName = SourceName)
		{
			m_sourcename = loggerName;
		}

		/// <summary>
		/// Iterator method: nothing is queried until the result is enumerated, and each enumeration
		/// queries every name again. A null list yields an empty sequence, and names whose query
		/// returned null are left out, so the output can be shorter than the input.
		/// </summary>
		public IEnumerable<ServiceData> GetServiceStatus(IEnumerable<string> serviceNames)
		{
			if (serviceNames == null)
				yield break;

			foreach (var serviceName in serviceNames)
			{
				var status = GetServiceStatus(serviceName);
				if (status == null)
					continue;

				yield return status;
			}
		}

		public ServiceData GetServiceStatus(string serviceName)
		{
			try
			{
				// ServiceController rejects an invalid name with ArgumentException, reported below
				// as NotInstalled with the name as DisplayName. For an absent service the
				// converter returns NotInstalled and the name stands as DisplayName, whose
				// reading would throw.
				using (var serviceController = new ServiceController(serviceName))
				{
					var serviceStatus = ServiceStatusConverter(serviceController);
					var displayName = serviceStatus == ServiceStatus.NotInstalled ? serviceName : serviceController.DisplayName;
					return new ServiceData
					{
						ServiceName = serviceName,
						DisplayName = displayName,
						ServiceStatus = serviceStatus
					};
				}
			}
			catch (ArgumentException)
			{
				return new ServiceData
				{
					ServiceName = serviceName,
					DisplayName = serviceName,
					ServiceStatus = ServiceStatus.NotInstalled
				};
			}
			catch (Exception ex)
			{
				LogDebug(SourceName, "Could not retrieve service status.", ex);
			}

			return null;
		}

		public void StartService(string serviceName)
		{
			if (serviceName == null)
				return;

			try
			{
				LogDebug(SourceName, $"Received a request to start service '{serviceName}'.");

				using (var serviceController = new ServiceController(serviceName))
				{
					// ServiceController caches Status after the first read, which is why Refresh
					// is called before each later check.
					if (serviceController.Status == ServiceControllerStatus.Running)
					{
						LogDebug(SourceName, $"Service '{serviceName}' was already running.");
						return;
					}

					// Pending transitions are waited out in a fixed order. Only the StartPending wait has
					// a timeout, so a service stuck in another pending state blocks this call indefinitely.
					// Example: a service in StopPending is waited to Stopped and then started
					// below.
					if (serviceController.Status == ServiceControllerStatus.PausePending)
					{
						LogDebug(SourceName, $"Waiting for service '{serviceName}' to pause.");
						serviceController.WaitForStatus(ServiceControllerStatus.Paused);
					}

					serviceController.Refresh();

					if (serviceController.Status == ServiceControllerStatus.StopPending)
					{
						LogDebug(SourceName, $"Waiting for service '{serviceName}' to stop.");
						serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
					}

					serviceController.Refresh();

					if (serviceController.Status == ServiceControllerStatus.ContinuePending)
					{
						LogDebug(SourceName, $"Waiting for service '{serviceName}' to resume.");
						serviceController.WaitForStatus(ServiceControllerStatus.Running);
					}

					serviceController.Refresh();

					if (serviceController.Status == ServiceControllerStatus.StartPending)
					{
						LogDebug(SourceName, $"Waiting for service '{serviceName}' to start.");
						serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
					}

					serviceController.Refresh();

					// Start (or Continue, for a paused service) is sent only if the service is not
					// running after the waits; the 60-second wait follows either way.
					if (serviceController.Status != ServiceControllerStatus.Running)
					{
						LogDebug(SourceName, $"Starting service '{serviceName}' and waiting for it to be started.");
						if (serviceController.Status == ServiceControllerStatus.Paused)
							serviceController.Continue();
						else
							serviceController.Start();
					}

					var timeout = TimeSpan.FromSeconds(60);
					// If the timeout expires, WaitForStatus throws and the outer catch logs a
					// failed start.
					serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);

					serviceController.Refresh();
					if (serviceController.Status != ServiceControllerStatus.Running)
					{
						LogWarning(SourceName, $"Could not start service '{serviceName}' within {timeout.TotalSeconds} seconds (status = {serviceController.Status}).", null);
						return;
					}

					LogInformation(SourceName, $"Successfully started service '{serviceName}'.");
				}
			}
			catch (Exception ex)
			{
				// Every exception ends here as a warning, so callers get no error and must query
				// the status to learn the outcome.
				LogWarning(SourceName, $"Failed to start service '{serviceName}'.", ex);
			}
		}

		public void StopService(string serviceName)
		{
			if (serviceName == null)
				return;

			try
			{
				LogDebug(SourceName, $"Received a request to stop service '{serviceName}'.");

				using (var serviceController = new ServiceController(serviceName))
				{
					if (serviceController.Status == ServiceControllerStatus.Stopped)
					{
						LogDebug(SourceName, $"Service '{serviceName}' was already stopped.");
						return;
					}

					// Mirrors StartService with the roles reversed: StartPending and
					// ContinuePending are first waited to Running, so the stop is not sent while a
					// start is still pending.
					if (serviceController.Status == ServiceControllerStatus.StartPending)
					{
						LogDebug(SourceName, $"Waiting for service '{serviceName}' to start.");
						serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
					}

					serviceController.Refresh();

					if (serviceController.Status == ServiceControllerStatus.ContinuePending)
					{
						LogDebug(SourceName, $"Waiting for service '{serviceName}' to resume.");
						serviceController.WaitForStatus(ServiceControllerStatus.Running);
					}

					serviceController.Refresh();

					if (serviceController.Status == ServiceControllerStatus.StopPending)
					{
						LogDebug(SourceName, $"Waiting for service '{serviceName}' to stop.");
						serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
					}

					serviceController.Refresh();

					if (serviceController.Status == ServiceControllerStatus.PausePending)
					{
						LogDebug(SourceName, $"Waiting for service '{serviceName}' to pause.");
						serviceController.WaitForStatus(ServiceControllerStatus.Paused);
					}

					serviceController.Refresh();

					if (serviceController.Status != ServiceControllerStatus.Stopped)
					{
						LogDebug(SourceName, $"Stopping service '{serviceName}' and waiting for it to be stopped.");
						serviceController.Stop();
					}

					var timeout = TimeSpan.FromSeconds(60);
					// As in StartService, an expired timeout throws and the catch below logs it.
					serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

					serviceController.Refresh();
					if (serviceController.Status != ServiceControllerStatus.Stopped)
					{
						LogWarning(SourceName, $"Could not stop service '{serviceName}' within {timeout.TotalSeconds} seconds (status = {serviceController.Status}).", null);
						return;
					}

					LogInformation(SourceName, $"Successfully stopped service '{serviceName}'.");
				}
			}
			catch (Exception ex)
			{
				LogWarning(SourceName, $"Failed to stop service '{serviceName}'.", ex);
			}
		}

		/// <summary>
		/// Maps each ServiceControllerStatus to the ServiceStatus of the same name. If reading
		/// Status on a missing service throws InvalidOperationException, the result is
		/// NotInstalled. An unlisted value throws ArgumentOutOfRangeException, which is not caught
		/// here and makes GetServiceStatus return null.
		/// </summary>
		internal static ServiceStatus ServiceStatusConverter(ServiceController serviceController)
		{
			try
			{
				switch (serviceController.Status)
				{
					case ServiceControllerStatus.ContinuePending:
						return ServiceStatus.ContinuePending;
					case ServiceControllerStatus.Paused:
						return ServiceStatus.Paused;
					case ServiceControllerStatus.PausePending:
						return ServiceStatus.PausePending;
					case ServiceControllerStatus.Running:
						return ServiceStatus.Running;
					case ServiceControllerStatus.StartPending:
						return ServiceStatus.StartPending;
					case ServiceControllerStatus.Stopped:
						return ServiceStatus.Stopped;
					case ServiceControllerStatus.StopPending:
						return ServiceStatus.StopPending;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
			catch (InvalidOperationException)
			{
				return ServiceStatus.NotInstalled;
			}
		}

		/// <summary>
		/// All three helpers ignore source and write to the Debug trace source; only the severity
		/// differs.
		/// </summary>
		private void LogDebug(string source, string msg, object dummy = null)
		{
			Logger.Instance.WriteDebug(TraceSourceType.Debug, msg);
		}

		private void LogInformation(string source, string msg)
		{
			Logger.Instance.WriteInfo(TraceSourceType.Debug, msg);
		}

		private void LogWarning(string source, string msg, Exception ex)
		{
			Logger.Instance.WriteWarning(TraceSourceType.Debug, msg + ": " + ex);
		}
	}
}
