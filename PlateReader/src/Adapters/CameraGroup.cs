using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Logger;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
	/// <summary>
	/// This class takes in an LPR camera and a context camera and aligns new images coming from both cameras to provide <see cref="ImagesForAnalytics"/>.
	/// It then takes the <see cref="ImagesForAnalytics"/> and feeds it to an <see cref="ILprProcessingCamera"/>.
	/// </summary>
	internal class CameraGroup : IDisposable
	{
		private const string DateTimeFormat = "o";
		private const string SourceName = "Plate Reader";
		private const int WaitForContextImageQueueSize = 5;

		private readonly ICameraImagesReader m_contextCamera; // Always valid: is lprCamera instance if lprCamera has its context.
		private readonly bool m_contextImagesAreReceivedViaEvents;
		private readonly IProvider<ImagesForAnalytics> m_imagesForAnalyticsProvider;
		private readonly ILprProcessingCamera m_lprProcessingCamera;
		private readonly List<ImagesForAnalytics> m_imagesForAnalyticsWaitingForContextImage;
		private readonly ICameraImagesReader m_lprCamera;
		private readonly ILowOverheadLogger m_lprLogger;
		private volatile bool m_isRunning;
		private bool m_unsupportedImageAssociationLogged;

		/// <summary>
		/// Constructor.
		/// </summary>
		public CameraGroup(
			ICameraImagesReader lprCamera,
			ICameraImagesReader contextCamera,
			IProvider<ImagesForAnalytics> imagesForAnalyticsProvider,
			ILprProcessingCamera lprProcessingCamera,
			int maxQueueSize,
			ILowOverheadLogger lprLogger)
		{
			m_lprCamera = lprCamera;
			m_contextCamera = contextCamera ?? lprCamera;
			m_imagesForAnalyticsProvider = imagesForAnalyticsProvider;
			m_lprProcessingCamera = lprProcessingCamera;
			m_lprLogger = lprLogger;

			m_imagesForAnalyticsWaitingForContextImage = new List<ImagesForAnalytics>(WaitForContextImageQueueSize);
			m_imagesForAnalyticsProvider.SetSize(maxQueueSize + WaitForContextImageQueueSize); // In ContextImageReliable==True mode, we need one per ImagesForAnalytics witing for its context image.

			// Subscribe to events.
			m_lprProcessingCamera.ObjectRelinquished += OnObjectRelinquished;
			if (m_contextCamera != m_lprCamera) // When no context camera is specified, the LPR camera provides the context image.
			{
				m_contextImagesAreReceivedViaEvents = true;
				m_contextCamera.NewImageHandler += NewContextImageHandler;
			}
			m_lprCamera.NewImageHandler += NewLprImageHandler;
		}

		/// <summary>
		/// Unsubscribes from event sources.
		/// </summary>
		public void Dispose()
		{
			m_lprCamera.NewImageHandler -= NewLprImageHandler;
			if (m_contextImagesAreReceivedViaEvents)
			{
				m_contextCamera.NewImageHandler -= NewContextImageHandler;
			}
			m_lprProcessingCamera.ObjectRelinquished -= OnObjectRelinquished;

		}

		/// <summary>
		/// Called when a new context image is available; updates the ImagesForAnalytics waiting for it.
		/// </summary>
		private void NewContextImageHandler(RawImage contextImage)
		{
			if (m_lprLogger.IsSourceActive)
			{
				m_lprLogger.LogPerformance("Received ctx image                                " + LogString(contextImage.Stamp));
			}
			lock (m_imagesForAnalyticsWaitingForContextImage)
			{
				// Check how many ImagesForAnalytics to update with the new image.
				int numUpdatesNeeded = 0;
				foreach (ImagesForAnalytics IfA in m_imagesForAnalyticsWaitingForContextImage)
				{
					if (!IsContextImageMoreRecent(IfA.LprImage.Stamp, contextImage.Stamp))
					{
						break;
					}
					UpdateContextImage(IfA);
					numUpdatesNeeded++;
				}

				// Remove the received ImagesForAnalytics from the list.
				// Note it would be much cleaner to use something like a sorted dictionary of (frame number, ImagesForAnalytics).
				// This said, we operate with a queue max size of five with max three concurrent LPR, so it's really O(1).
				m_imagesForAnalyticsWaitingForContextImage.RemoveRange(0, numUpdatesNeeded);
			}
			if (m_lprLogger.IsSourceActive)
			{
				m_lprLogger.LogPerformance("Received ctx image end                            " + LogString(contextImage.Stamp));
			}
		}

		/// <summary>
		/// Called from <see cref="ICameraImagesReader"/> when a new image is available.
		/// <para/>
		/// We then request an unused ImagesForAnalytics from the provider and send the LPR image down the pipeline to do LPR with.
		/// </summary>
		private void NewLprImageHandler(RawImage imageFromCamera)
		{
			// Only receive images when we are running.
			if (!m_isRunning)
			{
				return;
			}

			if (m_lprProcessingCamera.IsTooBusy)
			{
				return;
			}

			var imagesForAnalytics = m_imagesForAnalyticsProvider.Get();
			if (imagesForAnalytics == null)
			{
				// It should not happen, because we have one per image in the queue of ILprProcessingCamera plus one per image we have to wait for context camera's image to associate the context image.
				return;
			}

			// Identify which cameras we are relying on.
			imagesForAnalytics.LprCameraName = m_lprCamera.Name;
			imagesForAnalytics.ContextCameraName = m_contextCamera.Name;

			imagesForAnalytics.UpdateLprImage(imageFromCamera);
			m_lprLogger.CheckIfLogIsActive();
			if (m_lprLogger.IsSourceActive)
			{
				m_lprLogger.LogPerformance("BeginLpr:               " + LogString(imagesForAnalytics));
			}
			EnqueueWaitingForContextImage(imagesForAnalytics);
		}

		/// <summary>
		/// Gets called when <see cref="ILprProcessingCamera"/> relinquishes an ImagesForAnalytics object.
		/// This object can then be returned to the provider.
		/// </summary>
		private void OnObjectRelinquished(object sender, ImagesForAnalytics plate)
		{
			m_imagesForAnalyticsProvider.Return(plate);
		}

		/// <summary>
		/// In a pipeline to investigate #15264, we experienced a deadlock.<br/>
		/// Add this method in the stack trace to understand which ImagesForAnalytics weren't matched to context image.
		/// </summary>
		public void LogDiagnosticOnDeadlock()
		{
			Log.LogDebug(SourceName, "Trying to enter lock m_licensePlatesWaitingForContextImage", null);
			lock (m_imagesForAnalyticsWaitingForContextImage)
			{
				Log.LogDebug(SourceName, "Success. m_licensePlatesWaitingForContextImage contains " + m_imagesForAnalyticsWaitingForContextImage.Count + " element(s)", null);
				foreach (var imagesForAnalytics in m_imagesForAnalyticsWaitingForContextImage)
				{
					Log.LogDebug(SourceName, LogString(imagesForAnalytics), null);
				}
			}
		}

		/// <summary>
		/// Sets running to true.
		/// </summary>
		public void Start()
		{
			m_isRunning = true;
		}

		/// <summary>
		/// Sets running to false.
		/// </summary>
		public void Stop()
		{
			m_isRunning = false;
		}

		#region Private Implementation
		private static bool IsContextImageMoreRecent(ImageStamp lprImageStamp, ImageStamp contextImageStamp)
		{
			if (lprImageStamp.IndexStamp.HasValue && contextImageStamp.IndexStamp.HasValue)
			{
				return contextImageStamp.IndexStamp >= lprImageStamp.IndexStamp;
			}
			return contextImageStamp.TimeStamp >= lprImageStamp.TimeStamp;
		}

		private void LogImageAssociationQuality(ImagesForAnalytics imagesForAnalytics, ImageAssociationQuality imageAssociationQuality)
		{
			imagesForAnalytics.ContextImageAssociationReliable = false;
			switch (imageAssociationQuality)
			{
				case ImageAssociationQuality.ExactTimeStamp:
				case ImageAssociationQuality.VeryGood: // CameraImageStorage: same frame index, both stamps reliable.
					imagesForAnalytics.ContextImageAssociationReliable = true;
					break;
				case ImageAssociationQuality.NotSupported:
				case ImageAssociationQuality.Unknown: // CameraImageStorage: frames without index, closest time taken.
					if (!m_unsupportedImageAssociationLogged)
					{
						Log.LogInformation("Plate Reader (Verbose)", "Context image exact association is not supported on these cameras.");
						m_unsupportedImageAssociationLogged = true;
					}
					break;
				case ImageAssociationQuality.EmptyCtx:
				case ImageAssociationQuality.Error:
					Log.LogError(SourceName, "Error during context image association.", null);
					break;
				case ImageAssociationQuality.NotExactIndexStamp:
				case ImageAssociationQuality.NotGoodAsLastTime: // CameraImageStorage: index not found, closest time taken.
					m_lprLogger.LogWarning("IndexStampMismatch for  " + LogString(imagesForAnalytics), null);
					break;
				case ImageAssociationQuality.AfterCtx:
				case ImageAssociationQuality.Reliable: // CameraImageStorage: same frame index, a stamp not reliable.
					break;
				default:
					Log.LogError(SourceName, "Unexpected imageAssociationQuality: " + imageAssociationQuality, null);
					break;
			}

			if (m_lprLogger.IsSourceActive)
			{
				m_lprLogger.LogPerformance("EndLpr ctx association  " + LogString(imagesForAnalytics) + " context image " + LogString(imagesForAnalytics.ContextImage.Stamp));
			}
		}

		private static string LogString(ImageStamp stamp)
		{
			return " image index = " + (stamp.IndexStamp.HasValue?stamp.IndexStamp.Value.ToString("d6"): "?") + " image timestamp = " + stamp.TimeStamp.ToString(DateTimeFormat);
		}

		private static string LogString(ImagesForAnalytics imagesForAnalytics)
		{
			return LogString(imagesForAnalytics, imagesForAnalytics.LprImage);
		}

		private static string LogString(ImagesForAnalytics imagesForAnalytics, RawImage image)
		{
			return "imagesForAnalytics UniqueId = " + imagesForAnalytics.UniqueId.ToString("d2") + LogString(image.Stamp);
		}

		private void EnqueueWaitingForContextImage(ImagesForAnalytics imagesForAnalytics)
		{
			if (!m_contextImagesAreReceivedViaEvents)
			{
				UpdateContextImage (imagesForAnalytics);
				return;
			}

			// Assume context image will be received later due to processing duration of LPR camera.
			// Report quality is to be reassessed upon context image reception.
			imagesForAnalytics.IsWaitingForContextImage = true;

			ImagesForAnalytics tooOldIfA = null;
			lock (m_imagesForAnalyticsWaitingForContextImage)
			{
				m_imagesForAnalyticsWaitingForContextImage.Add(imagesForAnalytics);
				if (m_imagesForAnalyticsWaitingForContextImage.Count == WaitForContextImageQueueSize)
				{
					tooOldIfA = m_imagesForAnalyticsWaitingForContextImage[0];
					m_imagesForAnalyticsWaitingForContextImage.RemoveAt (0);
				}
			}
			if (tooOldIfA != null)
			{
				if (m_lprLogger.IsSourceActive)
				{
					m_lprLogger.LogPerformance("Forcing ctx update      " + LogString (tooOldIfA));
				}
				UpdateContextImage (tooOldIfA); // Note we update outside of lock.

			}
		}

		private void UpdateContextImage(ImagesForAnalytics imagesForAnalytics)
		{
			// Select based on time
			ImageAssociationQuality imageAssociationQuality;
			if (m_lprCamera == m_contextCamera)
			{
				imagesForAnalytics.ContextImage = imagesForAnalytics.LprImage;
				imageAssociationQuality = ImageAssociationQuality.ExactTimeStamp;
			}
			else
			{
				try
				{
					imageAssociationQuality = m_contextCamera.GetClosestImage(imagesForAnalytics.ContextImage, imagesForAnalytics.LprImage.Stamp, false);
				}
				catch (Exception e)
				{
					imageAssociationQuality = ImageAssociationQuality.Error;
					Log.LogError(SourceName, "Exception during context image association.", e);
				}
			}
			imagesForAnalytics.IsWaitingForContextImage = false;
			LogImageAssociationQuality(imagesForAnalytics, imageAssociationQuality);

			// Send to LPR (ASAP)
			m_lprProcessingCamera.BeginLpr(imagesForAnalytics);
		}
		#endregion
	}
}
