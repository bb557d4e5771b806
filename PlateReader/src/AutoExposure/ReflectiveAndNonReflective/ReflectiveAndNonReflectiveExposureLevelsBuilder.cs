/*
 * Builds two exposure-and-gain ladders, one for non-reflective and one for reflective plates, with
 * maximum exposure times cut to fit the illuminator. The constructor reads the single-pulse limit
 * and the consecutive-pulses sum limit from the HAL. It caps the pulse at 600 µs when the reported
 * PCB version is below 2.1, and falls back to 600 µs and twice that on any error.
 * GenerateExposureAndGains gives the non-reflective frame a configured fraction of the sum limit
 * and the reflective frame what remains; each is also bounded by the pulse limit and the
 * configured maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using Lantedor.Sharp.Hal.Factory;
using Lantedor.CameraExposureUtilities;
using EvoInterfaceControl.ContextControl.AutoExposure;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective
{
   public class ReflectiveAndNonReflectiveExposureLevelsBuilder : IReflectiveAndNonReflectiveExposureLevelsBuilder
   {
      private const string SourceName = "Plate Reader";
      private const string VerboseSourceName = "Auto Exposure (Verbose)";
      private readonly ILogClient m_logClient;
      /// <summary>
      /// Total pulse time available for consecutive flashes; shared between the non-reflective and
      /// reflective frames.
      /// </summary>
      private TimeSpan m_illuminatorConsecutivePulsesSumDurationsMax;
      /// <summary>
      /// Longest single illuminator pulse, which bounds both maximum exposure times.
      /// </summary>
      private TimeSpan m_illuminatorPulseDurationMax;

      public ReflectiveAndNonReflectiveExposureLevelsBuilder(ILogClient logClient)
      {
         m_logClient = logClient;

         // Must run before GenerateExposureAndGains, which reads both limits.
         GetIlluminatorCapabilities();
      }

      public void GenerateExposureAndGains(AutoExposureSettings autoExposureSettings,
                                           TimeSpan exposureTimeMin, TimeSpan exposureTimeMax,
                                           Gain gainMin, Gain gainMax,
                                           out IReadOnlyList<ExposureAndGain> exposureAndGainsForNonReflective,
                                           out IReadOnlyList<ExposureAndGain> exposureAndGainsForReflective)
      {
         // Example: pulse max 600 µs, sum max 1200 µs, fraction 0.25 and a configured max of 1 ms
         // give 300 µs here. That leaves 900 µs for reflective, which the pulse limit cuts to 600
         // µs.
         TimeSpan exposureTimeMaxForNonReflective = GetExposureTimeMaxForNonReflective(autoExposureSettings, exposureTimeMax);

         TimeSpan exposureTimeMaxForReflective = GetExposureTimeMaxForReflective(exposureTimeMax, exposureTimeMaxForNonReflective);

         Gain gainMaxForNonReflective = gainMax;
         Gain gainMaxForReflective = gainMax;

         // Each minimum is lowered to its maximum when needed, so neither range is inverted.
         TimeSpan exposureTimeMinForNonReflective = TimeSpanUtilities.Min(exposureTimeMin, exposureTimeMaxForNonReflective);
         TimeSpan exposureTimeMinForReflective = TimeSpanUtilities.Min(exposureTimeMin, exposureTimeMaxForReflective);

         double exposureStepFactor = autoExposureSettings.ExposureStepFactorForReflectiveAndNonReflective;

         // Both ladders share the gain limits and the step factor; only the time ranges differ.
         exposureAndGainsForNonReflective = ExposureLevelsBuilder.Build(
            new ExposureAndGain(exposureTimeMinForNonReflective, gainMin),
            new ExposureAndGain(exposureTimeMaxForNonReflective, gainMaxForNonReflective), exposureStepFactor);

         exposureAndGainsForReflective = ExposureLevelsBuilder.Build(
            new ExposureAndGain(exposureTimeMinForReflective, gainMin),
            new ExposureAndGain(exposureTimeMaxForReflective, gainMaxForReflective), exposureStepFactor);
      }

      /// <summary>
      /// Applies the pulse limit and then the frame-specific limit; a strict comparison means a
      /// value equal to a limit is kept as is.
      /// </summary>
      private TimeSpan GetExposureTimeMax(TimeSpan exposureTimeMaxFromConfig, TimeSpan limitImposedConsecutivePulsesSumDuration, string name)
      {
         TimeSpan exposureTimeMaxToUse = exposureTimeMaxFromConfig;

         if (exposureTimeMaxToUse > m_illuminatorPulseDurationMax)
         {
            m_logClient.LogDebug(VerboseSourceName, $"Limiting {name} exposure time because of illuminatorPulseDurationMax", null);
            exposureTimeMaxToUse = m_illuminatorPulseDurationMax;
         }

         if (exposureTimeMaxToUse > limitImposedConsecutivePulsesSumDuration)
         {
            m_logClient.LogDebug(VerboseSourceName, $"Limiting {name} exposure time because of illuminatorConsecutivePulsesSumDurationsMax and ExposureFractionOfSumOfConsecutivePulsesThatIsUsedForNonReflectivePlates", null);
            exposureTimeMaxToUse = limitImposedConsecutivePulsesSumDuration;
         }

         // Happens, for example, when the non-reflective maximum uses the whole sum and leaves 0
         // for reflective; the configured maximum is then used instead of an empty range.
         if (exposureTimeMaxToUse <= TimeSpan.Zero)
         {
            m_logClient.LogError(VerboseSourceName, $"Nothing remains for {name}!", null);
            exposureTimeMaxToUse = exposureTimeMaxFromConfig;
         }

         m_logClient.LogDebug(VerboseSourceName, $"Exposure time max for {name}: {exposureTimeMaxToUse.TotalMilliseconds:F3}ms", null);

         return exposureTimeMaxToUse;
      }

      private TimeSpan GetExposureTimeMaxForNonReflective(AutoExposureSettings autoExposureSettings,
                                                          TimeSpan exposureTimeMaxFromConfig)
      {
         double exposureFractionOfSumOfConsecutivePulses =
            autoExposureSettings.ExposureFractionOfSumOfConsecutivePulsesThatIsUsedForNonReflectivePlates;

         TimeSpan exposuresForNonReflective = TimeSpanUtilities.MultiplyBy(
            m_illuminatorConsecutivePulsesSumDurationsMax, exposureFractionOfSumOfConsecutivePulses);

         return GetExposureTimeMax(exposureTimeMaxFromConfig, exposuresForNonReflective, "non-reflective");
      }

      private TimeSpan GetExposureTimeMaxForReflective(TimeSpan exposureTimeMaxFromConfig, TimeSpan exposureTimeMaxForNonReflective)
      {
         // What the non-reflective frame leaves of the sum limit; this can be zero or negative.
         TimeSpan exposureTimeMaxForReflective = m_illuminatorConsecutivePulsesSumDurationsMax - exposureTimeMaxForNonReflective;

         return GetExposureTimeMax(exposureTimeMaxFromConfig, exposureTimeMaxForReflective, "reflective");
      }

      private void GetIlluminatorCapabilities()
      {
         try
         {
            // The HAL reports both limits in microseconds.
            using (var halClient = HalClientFactory.CreateAndConnect())
            {
               m_illuminatorPulseDurationMax = TimeSpanUtilities.FromMicroseconds(
                  halClient.GetIlluminatorPulseDurationMax());

               m_illuminatorConsecutivePulsesSumDurationsMax =
                  TimeSpanUtilities.FromMicroseconds(
                     halClient.GetIlluminatorConsecutivePulsesSumDurationsMax());

               TimeSpan exposureTimeMaxWithOldHalOld =
                  TimeSpanUtilities.FromMicroseconds(600);

               // Because of the short-circuit, the board version is only read when the HAL allows
               // pulses over 600 µs. HasNewMosfets throws if it cannot find or parse the version,
               // which leads to the catch below.
               if (m_illuminatorPulseDurationMax > exposureTimeMaxWithOldHalOld && !HasNewMosfets(halClient))
               {
                  m_illuminatorPulseDurationMax = exposureTimeMaxWithOldHalOld;
                  m_logClient.LogDebug(VerboseSourceName,
                     "Limiting pulse duration to because of MOSFET version.", null);
               }
            }
         }
         catch (Exception ex)
         {
            // A failure that happens after the HAL values were read still replaces both limits
            // with the defaults.
            m_logClient.LogError(SourceName, "Error when getting illuminator capabilities, will fall back to defaults.", ex);
            m_illuminatorPulseDurationMax = TimeSpanUtilities.FromMicroseconds(600);
            m_illuminatorConsecutivePulsesSumDurationsMax = TimeSpanUtilities.MultiplyBy(m_illuminatorPulseDurationMax, 2);
         }

         m_logClient.LogDebug(VerboseSourceName,
            $"PulseDurationMax: {m_illuminatorPulseDurationMax.TotalMilliseconds:F3}ms, ConsecutivePulsesSumDurationsMax: {m_illuminatorConsecutivePulsesSumDurationsMax.TotalMilliseconds:F3}ms", null);
      }

      /// <summary>
      /// Takes the first firmware entry with the prefix, requires exactly one '|' separator and
      /// parses the part after it as a Version. It returns true for 2.1 or later, so 2.0.9 gives
      /// false and 2.1.3 gives true.
      /// </summary>
      private static bool HasNewMosfets(Lantedor.Sharp.Hal.IHalClient halClient)
      {
         string[] firmwareVersions = halClient.GetFirmwareVersions(HalApiMajorVersions.HalV1);

         const string fpgaMonPcbVersion = "FpgaMon_Fpga_PcbVersion|";

         string fpgaMonPcbVersionsAsLine = firmwareVersions.FirstOrDefault(fv => fv.StartsWith(fpgaMonPcbVersion));

         if (fpgaMonPcbVersionsAsLine == null)
         {
            throw new Exception("Cannot get FpgaMon_Fpga_PcbVersion");
         }

         string[] tokens = fpgaMonPcbVersionsAsLine.Split('|');

         if (tokens.Length != 2)
         {
            throw new Exception("Error when parsing " + fpgaMonPcbVersionsAsLine);
         }

         string stringVersion = tokens[1];

         if (!Version.TryParse(stringVersion, out Version versionOfFpgaMedelecAndMosfets))
         {
            throw new Exception("Error when parsing " + fpgaMonPcbVersionsAsLine);
         }

         // This is the version since when we got new MOSFETs.
         var newMosfetPcbVersionNumber = new Version(2, 1);

         return (versionOfFpgaMedelecAndMosfets.CompareTo(newMosfetPcbVersionNumber) >= 0);
      }
   }
}
