/*
 * Starts a timed camera locate on the hardware layer for one camera or for every camera of the
 * stack, answering 204 when every call succeeds and 200 with a plain-text list of failures
 * otherwise. Both actions read the camera count from the injected hardware configuration, open a
 * HAL client for the request and call StartCameraLocate with the same fixed duration. A response
 * counts as a failure when it contains "false" in any letter case. Any exception inside the try
 * blocks is logged and rethrown as an ApiErrorException of type UnexpectedFatalError carrying the
 * request URI.
 */
using System;
using System.Text;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using Lantedor.LicensePlateManagement.Sharp.Common.Enumerations;
using Lantedor.LicensePlateManagement.Sharp.Common.Exceptions;
using Lantedor.Sharp.Hal.Factory;
using System.Web.Http;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.DaldeNia
{
	using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.DaldeNia.Diagnostics.Logger;
	/// <summary>
	/// Represents a controller for the identify.cgi request.
	/// </summary>
	[Route("identify.cgi")]
	[Authorize]
	public class IdentifyController : ApiController
	{
		/// <summary>
		/// Duration in seconds passed to every StartCameraLocate call and echoed in the information
		/// log.
		/// </summary>
		private const int DefaultLocateTimeInSeconds = 10;
		private readonly IHardwareConfiguration m_hardwareConfiguration;

		/// <summary>
		/// Constructor.
		/// </summary>
		public IdentifyController(IHardwareConfiguration hardwareConfiguration)
		{
			m_hardwareConfiguration = hardwareConfiguration;
		}

		/// <summary>
		/// Handles the GET request for a specific camera number.
		/// </summary>
		public IHttpActionResult Get(int cameraNumber)
		{
			Request.TraceRequest();

			var numberOfCameras = m_hardwareConfiguration.NumberOfLprCamerasPerStack;

			// Camera numbers are zero-based: with 2 cameras per stack only 0 and 1 pass, while 2
			// or -1 get a 400 with the logged message. This check sits outside the try, so it is
			// never turned into an ApiErrorException.
			if (cameraNumber < 0 || cameraNumber >= numberOfCameras)
			{
				var badramsg = string.Format("The request camera number {0} is invalid", cameraNumber);
				Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, badramsg);
				return BadRequest(badramsg);
			}

			try
			{
				var message = string.Empty;

				string responseFromHardwareLayer;
				// The client is disposed as soon as the single call returns, before its response
				// is inspected.
				using (var halClient = HalClientFactory.CreateAndConnect())
				{
					responseFromHardwareLayer = halClient.StartCameraLocate(cameraNumber, DefaultLocateTimeInSeconds);
				}
				if (responseFromHardwareLayer.ToLowerInvariant().Contains("false"))
				{
					message = String.Format("Unable to locate camera {0}", cameraNumber);
					Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, message);
				}
				else
				{
					Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, String.Format("StartCameraLocate initiated on camera {0} for {1} seconds", cameraNumber, DefaultLocateTimeInSeconds));
				}

				// An empty message means success; a failed locate is still reported as 200 with a
				// plain-text explanation rather than an error status.
				if (message.Length == 0)
					return StatusCode(System.Net.HttpStatusCode.NoContent);

				return ResponseMessage(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new System.Net.Http.StringContent(message) });
			}
			catch (Exception e)
			{
				Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "An exception occured when trying to locate a camera: {0}", e);

				throw new ApiErrorException(ApiErrorType.UnexpectedFatalError, "An exception occured when trying to locate a camera.", Request.RequestUri.ToString(), e);
			}
		}

		/// <summary>
		/// Handles the GET request when no camera number is specified.
		/// </summary>
		public IHttpActionResult Get()
		{
			Request.TraceRequest();

			try
			{
				// Read inside the try, so a configuration failure is wrapped like a hardware
				// failure; with zero cameras the loop never runs and the action returns 204.
				var numberOfCameras = m_hardwareConfiguration.NumberOfLprCamerasPerStack;
				var sb = new StringBuilder();
				
				// One connection serves all cameras; a failure on one camera is only collected and
				// the loop moves on, but an exception stops the loop and discards the messages
				// gathered so far.
				using (var halClient = HalClientFactory.CreateAndConnect())
				{
					for (int cameraNumber = 0; cameraNumber < numberOfCameras; cameraNumber++)
					{
						var responseFromHardwareLayer = halClient.StartCameraLocate(cameraNumber, DefaultLocateTimeInSeconds);
						if (responseFromHardwareLayer.ToLowerInvariant().Contains("false"))
						{
							var message = string.Format("Unable to locate camera {0}", cameraNumber);
							Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, message);
							sb.AppendLine(message);
						}
						else
						{
							Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, string.Format("StartCameraLocate initiated on camera {0} for {1} seconds", cameraNumber, DefaultLocateTimeInSeconds));
						}
					}
				}

				if (sb.Length == 0)
					return StatusCode(System.Net.HttpStatusCode.NoContent);

				return ResponseMessage(new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new System.Net.Http.StringContent(sb.ToString()) });
			}
			catch (Exception e)
			{
				Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, "An exception occured when trying to locate a camera: {0}", e);

				throw new ApiErrorException(ApiErrorType.UnexpectedFatalError, "An exception occured when trying to locate a camera.", Request.RequestUri.ToString(), e);
			}
		}
	}
}
