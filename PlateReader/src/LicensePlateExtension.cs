/*
 * Builds and enriches LicensePlate records from recognition results and captured images.
 * CreateLicensePlate gives each plate a new Guid and copies in the read, then the images and
 * camera settings, then the extra analytics, so later sources win on shared custom-field keys. The
 * hardware-status methods record exposure descriptions and input-pin levels as custom fields,
 * either on an ImagesForAnalytics or on a finished LicensePlate. Pin levels are looked up at an
 * image stamp, so the images must be set first. ImageCopyMode flags choose, per image, whether it
 * is deep-copied, shared by reference or left alone.
 */
using System.Collections.Generic;
using System.Globalization;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using QualaZo.LPR.Interface;
using Lantedor.LicensePlateManagement.PlateReader.HardwareServices;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader
{
	public static class LicensePlateExtension
	{
		#region Public methods
		/// <summary>
		/// Exposure is written before the pin states, into the images' CustomFields. A plate built
		/// from these images later picks them up through FillWith.
		/// </summary>
		public static void AddCameraHardwareStatusInformation(this ImagesForAnalytics imagesForAnalytics, IInputPinStateHistoryHolder inputPinStateHistoryHolder)
		{
			AddExposureInformation(imagesForAnalytics);

			// Add user input states.
			AddInputPinStatesInformation(imagesForAnalytics, inputPinStateHistoryHolder);
		}

		/// <summary>
		/// Works like the ImagesForAnalytics overload but acts on the plate's own images and
		/// CustomFieldsDictionary, so it can run after CreateLicensePlate.
		/// </summary>
		public static void AddCameraHardwareStatusInformation(this LicensePlate licensePlate, IInputPinStateHistoryHolder inputPinStateHistoryHolder)
		{
			AddExposureInformation(licensePlate);

			// Add user input states.
			AddInputPinStatesInformation(licensePlate, inputPinStateHistoryHolder);
		}

		public static LicensePlate CreateLicensePlate(this ImagesForAnalytics imagesForAnalytics,
			ImageCopyMode copyOptions, PlateInfo plateInfo, Dictionary<string, CustomField> otherAnalytics, bool confidenceScoreRequired)
		{
			// Both constructor arguments take the LPR camera name. FillWith later sets
			// LprCameraName and ContextCameraName again from the images.
			var licensePlate = new LicensePlate(imagesForAnalytics.LprCameraName, imagesForAnalytics.LprCameraName)
			{
				Guid = System.Guid.NewGuid()
			};

			// Order matters: the read comes first, then the images' custom fields replace
			// same-named ones, then the loop below lets otherAnalytics replace both.
			licensePlate.FillWith(plateInfo, confidenceScoreRequired);
			licensePlate.FillWith(imagesForAnalytics, copyOptions);

			// Entries equal to the not-processed marker are skipped, so an analytic that did not
			// run cannot overwrite a value already set.
			var unknownValue = CustomField.NotProcessedCustomField.Value;
			foreach (var kvp in otherAnalytics)
			{
				if (kvp.Value.Value != unknownValue)
				{
					// Note that we may override CustomFields added in FillWith(result, copyOptions).
					licensePlate.CustomFieldsDictionary.AddOrReplaceValue(kvp.Key, kvp.Value);
				}
			}

			// Ensure there is State Name information even when it was not filled by the algorithm.
			const string stateValue = "State Name";
			// If no source supplied "State Name", it becomes the unknown field and a warning
			// naming the read is logged.
			if (!licensePlate.CustomFieldsDictionary.ContainsKey(stateValue))
			{
				licensePlate.CustomFieldsDictionary.AddOrReplaceValue(stateValue, CustomField.UnknownCustomField);
				Log.LogWarning("Plate Reader", $"State Name field is missing for plate {licensePlate.Read}. Set to unknown value.");
			}

			return licensePlate;
		}

		/// <summary>
		/// Copies the read and clears IsBestPlate. A required score becomes a custom field only
		/// when it lies within 0 to 1; a required score outside that range leaves both the
		/// dictionary and the score untouched.
		/// </summary>
		public static void FillWith(this LicensePlate licensePlate, PlateInfo plateInfo, bool confidenceScoreRequired)
		{
			licensePlate.Copy(plateInfo);
			licensePlate.IsBestPlate = false;

			if (confidenceScoreRequired && licensePlate.ConfidenceScore >= 0f && licensePlate.ConfidenceScore <= 1f)
			{
				// Set confidence score to a valid range of 0-100, then convert value to integer.
				int recognitionConfidence100 = System.Convert.ToInt32(licensePlate.ConfidenceScore * 100f);

				licensePlate.CustomFieldsDictionary.Add("Confidence Score",
					new CustomField(recognitionConfidence100.ToString(CultureInfo.InvariantCulture)));
			}
			else if (!confidenceScoreRequired)
			{
				// Remove Confidence Score from the custom fields dictionary when it is not required.
				licensePlate.CustomFieldsDictionary.Remove("Confidence Score");

				// This might not be needed since we are not sending it outside. However, in the interests of
				// being safe, we are setting it to a not-required and invalid value, so that it can no longer be
				// used by the Server, if it was required by anyone else.
				licensePlate.ConfidenceScore = -1f;
			}
		}

		/// <summary>
		/// Acts only when the read is null, empty or whitespace: the read becomes "NOPLATE". If
		/// TriggerContext is a boxed true, the LPR image is flagged to stand in for the context
		/// image; any other TriggerContext leaves that flag as it was.
		/// </summary>
		public static void ProcessTriggeredNoPlate(this LicensePlate licensePlate)
		{
			if (string.IsNullOrWhiteSpace(licensePlate.LprRead))
			{
				Log.LogInformation("Plate Reader (Verbose)", "Single read trigger raised a no plate best read.");

				licensePlate.LprRead = "NOPLATE";

				var context = licensePlate.TriggerContext is bool && System.Convert.ToBoolean(licensePlate.TriggerContext);
				if (context)
				{
					Log.LogInformation("Plate Reader (Verbose)", "Use LPR image as context image");
					licensePlate.UseLprImageAsContextImage = true;
				}
			}
		}
		#endregion

		#region "Fill" methods
		/// <summary>
		/// Deep copy wins when both flags for one image are set, and with neither flag that image
		/// is left unchanged. A deep copy reuses the plate's existing RawImage through Copy and
		/// allocates only when there is none. A shallow copy shares the same object with
		/// imagesForAnalytics.
		/// </summary>
		public static void FillWith(this LicensePlate licensePlate, ImagesForAnalytics imagesForAnalytics, ImageCopyMode copyOptions)
		{
			if (copyOptions.HasFlag(ImageCopyMode.LprDeepCopy))
			{
				if (licensePlate.LprImage == null)
				{
					licensePlate.LprImage = new RawImage(imagesForAnalytics.LprImage);
				}
				else
				{
					licensePlate.LprImage.Copy(imagesForAnalytics.LprImage);
				}
			}
			else if (copyOptions.HasFlag(ImageCopyMode.LprShallowCopy))
			{
				licensePlate.LprImage = imagesForAnalytics.LprImage;
			}

			if (copyOptions.HasFlag(ImageCopyMode.ContextDeepCopy))
			{
				if (licensePlate.ContextImage == null)
				{
					licensePlate.ContextImage = new RawImage(imagesForAnalytics.ContextImage);
				}
				else
				{
					licensePlate.ContextImage.Copy(imagesForAnalytics.ContextImage);
				}
			}
			else if (copyOptions.HasFlag(ImageCopyMode.ContextShallowCopy))
			{
				licensePlate.ContextImage = imagesForAnalytics.ContextImage;
			}

			var exposureInfo = imagesForAnalytics.ExposureInfo;
			// A missing exposure is replaced by a default ExposureInfo so UpdateExposure always
			// receives an object. The warning marks that its values are defaults.
			if (exposureInfo == null)
			{
				exposureInfo = new ExposureInfo();
				Log.LogWarning("Plate Reader", "LPR exposure info is missing in analytic images.");
			}
			licensePlate.UpdateExposure(exposureInfo);

			licensePlate.IrisPosition = imagesForAnalytics.IrisPosition;
			licensePlate.ExposureIndex = imagesForAnalytics.ExposureIndex;
			licensePlate.FocusQuality = imagesForAnalytics.FocusQuality;
			licensePlate.LprCameraName = imagesForAnalytics.LprCameraName;
			licensePlate.ContextCameraName = imagesForAnalytics.ContextCameraName;
			licensePlate.SourceUrl = imagesForAnalytics.SourceUrl;
			licensePlate.IsWaitingForContextImage = imagesForAnalytics.IsWaitingForContextImage;
			licensePlate.ContextImageAssociationReliable = imagesForAnalytics.ContextImageAssociationReliable;
			licensePlate.ContextBoundary = imagesForAnalytics.ContextBoundary;
			licensePlate.UseLprImageAsContextImage = imagesForAnalytics.UseLprImageAsContextImage;

			// Custom fields from the images replace same-keyed plate fields. CreateLicensePlate
			// relies on this happening before otherAnalytics are applied.
			foreach (var pair in imagesForAnalytics.CustomFields)
			{
				licensePlate.CustomFieldsDictionary.AddOrReplaceValue(pair.Key, pair.Value);
			}
		}
		#endregion

		#region Camera info extension methods
		private static void AddExposureInformation(this ImagesForAnalytics imagesForAnalytics)
		{
			// A missing image is recorded as "-", so both exposure keys are present after this
			// call.
			var lprExposure = imagesForAnalytics.LprImage?.ExposureDescription ?? "-";
			var contextExposure = imagesForAnalytics.ContextImage?.ExposureDescription ?? "-";
			imagesForAnalytics.CustomFields[LprExposureKey] = new CustomField(lprExposure);
			imagesForAnalytics.CustomFields[ContextExposureKey] = new CustomField(contextExposure);
		}

		private static void AddInputPinStatesInformation(this ImagesForAnalytics imagesForAnalytics, IInputPinStateHistoryHolder inputPinStateHistoryHolder)
		{
			// The LPR image stamp is preferred; the context stamp is used only when there is no
			// LPR image. With neither image, nothing is added.
			var imageStamp = imagesForAnalytics.LprImage?.Stamp ?? imagesForAnalytics.ContextImage?.Stamp;
			if (!imageStamp.HasValue)
			{
				return;
			}

			// A null result means no states are known for that time, so nothing is added.
			var statesAtCaptureTime = inputPinStateHistoryHolder.GetStatesAtPreviousTime(imageStamp.Value);
			if (statesAtCaptureTime == null)
			{
				return;
			}

			foreach (var keyValuePair in statesAtCaptureTime)
			{
				var inputName = keyValuePair.Key;
				var inputState = keyValuePair.Value ? LabelInputStateOn : LabelInputStateOff;
				// Each pin gives the key "Input" plus a space plus its name, valued "High" for
				// true and "Low" for false; for example, pin "1" set true yields "Input 1" =
				// "High".
				imagesForAnalytics.CustomFields[LabelInput + " " + inputName] = new CustomField(inputState);
			}
		}

		private static void AddInputPinStatesInformation(this LicensePlate licensePlate, IInputPinStateHistoryHolder inputPinStateHistoryHolder)
		{
			var imageStamp = licensePlate.LprImage?.Stamp ?? licensePlate.ContextImage?.Stamp;
			if (!imageStamp.HasValue)
			{
				return;
			}

			var statesAtCaptureTime = inputPinStateHistoryHolder.GetStatesAtPreviousTime(imageStamp.Value);
			if (statesAtCaptureTime == null)
			{
				return;
			}

			foreach (var keyValuePair in statesAtCaptureTime)
			{
				var inputName = keyValuePair.Key;
				var inputState = keyValuePair.Value ? LabelInputStateOn : LabelInputStateOff;
				licensePlate.CustomFieldsDictionary.AddOrReplaceValue(LabelInput + " " + inputName, new CustomField(inputState));
			}
		}

		private static void AddExposureInformation(this LicensePlate licensePlate)
		{
			var lprExposure = licensePlate.LprImage?.ExposureDescription ?? "-";
			var contextExposure = licensePlate.ContextImage?.ExposureDescription ?? "-";
			licensePlate.CustomFieldsDictionary[LprExposureKey] = new CustomField(lprExposure);
			licensePlate.CustomFieldsDictionary[ContextExposureKey] = new CustomField(contextExposure);
		}

		public const string ContextExposureKey = "Context Exposure";
		public const string LabelInput = "Input";
		public const string LabelInputStateOn = "High";
		public const string LabelInputStateOff = "Low";
		public const string LprExposureKey = "Lpr Exposure";
		#endregion

		#region Nested ImageCopyMode enum
		/// <summary>
		/// Flags combine per image: DeepCopy 0x5 is ContextDeepCopy plus LprDeepCopy, and
		/// ShallowCopy 0xA is the two shallow flags. Mixes such as LprDeepCopy with
		/// ContextShallowCopy (0x6) also work.
		/// </summary>
		[System.Flags]
		public enum ImageCopyMode
		{
			NoCopy = 0,
			ContextDeepCopy = 0x1,
			ContextShallowCopy = 0x2,
			LprDeepCopy = 0x4,
			LprShallowCopy = 0x8,
			DeepCopy = 0x5,
			ShallowCopy = 0xA,
		}
		#endregion
	}
}
