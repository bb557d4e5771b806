/*
 * Estimates sunlight as a multiple of flash light from dual-flash samples and smooths it over
 * time. Each sample the collector raises gives an instantaneous ratio of unlit to flash-only
 * intensity. That ratio is mapped to s/(1+s), averaged in this bounded space by the decay averager
 * and mapped back, so a few very bright samples cannot dominate. Analyze and GetNextExposure pass
 * straight through to the collector, and Init sets the black offset and averager length that later
 * samples use.
 */
using System.Collections.Generic;
using System.Xml;
using Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective.ReflectanceEvaluation;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using Lantedor.CameraExposureUtilities;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective.SunEstimation
{
   public class DualFlashSunEstimator : ISunEstimator
   {
      private const double FlashIntensity = 1.0;
      /// <summary>
      /// Upper bound for the estimate; it is returned when the flash adds nothing and is treated as
      /// 1 in transformed space.
      /// </summary>
      private const double SunIntensityBigValue = 100000;

      private readonly DecayAverager m_decayAverager;
      private readonly IDualFlashSampleCollector m_dualFlashSampleCollector;

      private double m_blackOffset;

      /// <summary>
      /// Null until Init receives a saved value or the first sample is processed.
      /// </summary>
      public double? SunEstimation { get; private set; }

      public DualFlashSunEstimator(IDualFlashSampleCollector dualFlashSampleCollector)
      {
         m_dualFlashSampleCollector = dualFlashSampleCollector;
         m_dualFlashSampleCollector.SampleCollected += OnDualFlashSampleCollected;

         m_decayAverager = new DecayAverager();
      }

      private void OnDualFlashSampleCollected(DualFlashReflectanceSample sample)
      {
         double instantaneousSunEstimation = GetInstantaneousSunEstimation(sample, m_blackOffset);
         double transformedSunEstimation = TransformSunEstimation(instantaneousSunEstimation);

         m_decayAverager.Add(transformedSunEstimation);
         double averagedTransformedSunEstimation = m_decayAverager.Average;

         // For example, if the averaged transformed value of 0.5 (sun 1) and 0.75 (sun 3) is
         // 0.625, the estimate becomes 0.625 / 0.375 ≈ 1.67.
         SunEstimation = InverseTransformSunEstimation(averagedTransformedSunEstimation);
      }

      public void Analyze(AutoExposureInfo exposureInfo, ExposureTagSource exposureTagSource, int exposureIndex)
      {
         m_dualFlashSampleCollector.Analyze(exposureInfo, exposureTagSource, exposureIndex);
      }

      public IReadOnlyList<ExposureTimeGainFlashTag> GetNextExposure(AutoExposureInfo exposureInfo)
      {
         return m_dualFlashSampleCollector.GetNextExposure(exposureInfo);
      }

      public void Init(AutoExposureSettings settings, double? initialSunEstimation)
      {
         // Divides by 16, the factor the auto exposure uses to turn 8-bit intensity into 12-bit
         // luma.
         m_blackOffset = settings.BlackOffset / 16;

         m_decayAverager.EquivalentNumberOfSamples = settings.SunEstimationAveragerEquivalentFrameCount;

         if (initialSunEstimation != null)
         {
            // A saved estimate seeds the averager's default value in transformed space and is
            // published at once.
            m_decayAverager.AverageDefaultValue = TransformSunEstimation(initialSunEstimation.Value);
            SunEstimation = initialSunEstimation.Value;
         }
      }

      public void SaveState(XmlWriter xmlWriter)
      {
         xmlWriter.WriteStartElement("SunEstimator");

         m_decayAverager.SaveState(xmlWriter);

         xmlWriter.WriteEndElement();
      }

      private static double GetInstantaneousSunEstimation(DualFlashReflectanceSample sample, double blackOffset)
      {
         // Example: with-flash 60, without-flash 30 and offset 10 give (30 − 10) / (60 − 30) ≈
         // 0.67 times the flash light.
         double averageGeneralIntensityWithoutFlash = sample.AverageGeneralIntensityWithoutFlash - blackOffset;
         double averageGeneralIntensityFlashOnly = sample.AverageGeneralIntensityWithFlash - sample.AverageGeneralIntensityWithoutFlash;

         // This check comes first, so an unlit average below the offset gives 0 even when the
         // flash adds nothing.
         if (averageGeneralIntensityWithoutFlash < 0)
         {
            return 0.0;
         }

         // When the flash adds nothing, the cap is returned, which also avoids dividing by zero or
         // a negative value.
         if (averageGeneralIntensityFlashOnly <= 0)
         {
            return SunIntensityBigValue;
         }

         double lightIntensityWithOnlyFlash = FlashIntensity;

         double sunEstimation = lightIntensityWithOnlyFlash * (averageGeneralIntensityWithoutFlash / averageGeneralIntensityFlashOnly);
         return sunEstimation;
      }

      private static double InverseTransformSunEstimation(double transformedSunEstimation)
      {
         // Inputs of 1 or more, including the 1.0 produced above the cap, map back to the cap.
         if (transformedSunEstimation >= 1.0)
         {
            return SunIntensityBigValue;
         }

         double sunEstimation = transformedSunEstimation / (1.0 - transformedSunEstimation);

         if (sunEstimation >= SunIntensityBigValue)
         {
            return SunIntensityBigValue;
         }

         return sunEstimation;
      }

      private static double TransformSunEstimation(double sunEstimation)
      {
         // A value exactly at the cap gives 100000/100001, just under 1; anything above the cap
         // gives exactly 1.
         if (sunEstimation > SunIntensityBigValue)
         {
            return 1.0;
         }

         return (sunEstimation / (1.0 + sunEstimation));
      }
   }
}
