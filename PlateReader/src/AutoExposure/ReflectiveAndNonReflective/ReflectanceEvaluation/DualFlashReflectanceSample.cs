/*
 * Holds one immutable pair of average intensities, one measured with the flash and one without,
 * along with their timestamps and exposure factor. The sun estimator subtracts the two averages to
 * isolate flash light and compares the unlit average with that flash-only part.
 */
using System;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective.ReflectanceEvaluation
{
   public class DualFlashReflectanceSample
   {
      public readonly double AverageGeneralIntensityWithFlash;
      public readonly double AverageGeneralIntensityWithoutFlash;
      public readonly double ExposureFactor;

      public DateTime FlashOffTimeStamp { get; }
      public DateTime FlashOnTimeStamp { get; }

      /// <summary>
      /// Stores the values as given without checks; the sun estimator handles a flash-on average
      /// that is not above the flash-off one.
      /// </summary>
      public DualFlashReflectanceSample(DateTime flashOnTimeStamp, DateTime flashOffTimeStamp, 
                                        double averageGeneralIntensityWithFlash,
                                        double averageGeneralIntensityWithoutFlash, double exposureFactor)
      {
         FlashOnTimeStamp = flashOnTimeStamp;
         FlashOffTimeStamp = flashOffTimeStamp;
         AverageGeneralIntensityWithFlash = averageGeneralIntensityWithFlash;
         AverageGeneralIntensityWithoutFlash = averageGeneralIntensityWithoutFlash;
         ExposureFactor = exposureFactor;
      }
   }
}
