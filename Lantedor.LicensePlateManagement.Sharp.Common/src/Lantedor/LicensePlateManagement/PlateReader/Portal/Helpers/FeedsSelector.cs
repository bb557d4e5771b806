/*
 * Builds a map from camera name to the requested feed type for each available camera whose trimmed
 * name ends with the same "Camera…" suffix as the current camera. Cameras whose names start with
 * "Tire" are kept only when live images are requested.
 */
using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.PlateReader.Portal.Helpers
{
	/// <summary>
	/// Stateless helper class that selects the proper feeds when particular feed is selected:
	/// - Snapshot feed is not provided for Tire reader
	/// </summary>
	public sealed class FeedsSelector
	{
		public IDictionary<string, ImageFeedType> SelectFeeds(ImageFeedType imageFeedType, string currentCameraName,
			IEnumerable<string> availableCameras)
		{
			var selectedFeeds = new Dictionary<string, ImageFeedType>();
			// A null or empty current name or a null camera list gives an empty dictionary, never
			// null.
			if (String.IsNullOrEmpty(currentCameraName) || availableCameras == null)
				return selectedFeeds;

			var cameraName = currentCameraName.Trim();

			// CameraId of the current camera
			var cameraIndex = cameraName.IndexOf("Camera", StringComparison.InvariantCultureIgnoreCase);

			if (cameraIndex == -1)
				return selectedFeeds;

			// For "FrontCamera2" the suffix is "Camera2", which matches both "Camera2" and
			// "TireCamera2". The search here and the EndsWith test in
			// ShareSameCameraId both ignore case.
			var currentCameraId = cameraName.Substring(cameraIndex, cameraName.Length - cameraIndex);

			foreach (var availableCamera in availableCameras)
			{
				if (String.IsNullOrEmpty(availableCamera))
					continue;

				var cameraNameToAnalyse = availableCamera.Trim();
				if (!ShareSameCameraId(cameraNameToAnalyse, currentCameraId))
					continue;

				if (imageFeedType != ImageFeedType.LiveImages && cameraNameToAnalyse.StartsWith("Tire", StringComparison.InvariantCultureIgnoreCase))
					continue;

				// When two names are the same after trimming, only the first entry is kept, so Add
				// never meets a duplicate key.
				if (!selectedFeeds.ContainsKey(cameraNameToAnalyse))
					selectedFeeds.Add(cameraNameToAnalyse, imageFeedType);
			}
			return selectedFeeds;
		}

		private static bool ShareSameCameraId(string cameraName, string cameraId)
		{
			return cameraName.EndsWith(cameraId, StringComparison.InvariantCultureIgnoreCase);
		}
	}
}
