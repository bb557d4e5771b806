/*
 * Serves a live MJPEG stream of one video input as a multipart/x-mixed-replace push response. The
 * action checks the input and stream numbers, requires the EncodingType app setting to parse as
 * Mjpeg, and refuses a second stream with the same client address, input name and frame rate. Each
 * accepted stream is recorded in the unit's MjpegVideoStreams list until the streamer raises
 * StreamClosed.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Streaming;
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Streaming;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.DaldeNia
{
		/// <summary>
		/// Represents a controller for the mjpegvideo.cgi request.
		/// </summary>
		[Route("mjpegvideo.cgi")]
		[Authorize]
		public class MjpegVideoController : ApiController
		{
			private readonly IUnit m_unit;

			/// <summary>
			/// Constructor.
			/// </summary>
			public MjpegVideoController(IUnit unit)
			{
				m_unit = unit;
			}

			/// <summary>
			/// Handles the GET request.
			/// </summary>
			/// <param name="inputNumber">The input number.</param>
			/// <param name="streamNumber">The stream number.</param>
			public IHttpActionResult Get(int inputNumber, int streamNumber, CancellationToken requestAborted)
			{
				//Call get overload with 0 for the default fps
				return Get(inputNumber, streamNumber, 0, requestAborted);
			}

			/// <summary>
			/// Handles the GET request.
			/// </summary>
			/// <param name="inputNumber">The input number.</param>
			/// <param name="streamNumber">The stream number.</param>
			/// <param name="frameRate">The desired frame rate.</param>
			public IHttpActionResult Get(int inputNumber, int streamNumber, int frameRate, CancellationToken requestAborted)
			{
				Request.TraceRequest();

				// Inputs are one-based (1 to VideoInputs.Count, fetched at index inputNumber-1)
				// and only stream 1 is accepted; with 2 inputs, input 3 or stream 2 gets a 400.
				if (inputNumber < 1 || inputNumber > m_unit.VideoInputs.Count || streamNumber != 1)
				{
					return BadRequest("Invalid input or stream number");
				}

				// If the setting is missing or not a member name, TryParse leaves encodingType at
				// the enum's default value, and its return value is ignored.
				Enum.TryParse(ConfigurationManager.AppSettings["EncodingType"], out RtspEncodingType encodingType);
				if (encodingType != RtspEncodingType.Mjpeg)
				{
					return BadRequest("Unit has not been set to stream MJPEG video.");
				}

				var videoInput = m_unit.VideoInputs[inputNumber-1];

				// This text is the duplicate key, so the same client may open the same input again
				// at a different frame rate; the one-argument overload makes it read "@ 0 FPS".
				var videoStreamData = string.Format("{0}: {1} @ {2} FPS MJPEG", Request.GetOwinContext().Request.RemoteIpAddress, videoInput.Name, frameRate);
				if (m_unit.MjpegVideoStreams.Contains(videoStreamData))
				{
					return BadRequest("Input is already streaming.");
				}

				m_unit.MjpegVideoStreams.Add(videoStreamData);

				var videoStreamer = new MjpegVideoStreamer(videoInput, frameRate);
				// Removing the key here frees the slot for a new request once the stream ends.
				videoStreamer.StreamClosed += (object sender, EventArgs args) =>
				{
					m_unit.MjpegVideoStreams.Remove(videoStreamData);
				};

				// The header's boundary is taken from the streamer's aggregator, since multipart
				// clients split the frames on it.
				string contentType = string.Format("multipart/x-mixed-replace; boundary={0}", videoStreamer.VideoAggregator.MultipartBoundary);

				return new PushStreamResult(videoStreamer.OnStreamAvailable, contentType, requestAborted);
			}


		}
}
