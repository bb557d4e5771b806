/*
 * Drives a camera sequencer that cycles a non-reflective-plate frame in slot 0 and a
 * reflective-plate frame in slot 1, adding slots 2 and 3 for a while after an LPR request. Each
 * returned frame carries a tag that is decoded into a source and an exposure index. The sun
 * estimator sees every frame first and may send its own sequence; otherwise the frame's source
 * decides which exposure is recomputed. The non-reflective exposure follows a proportional
 * controller whose target luma depends on the sun estimate, and the reflective exposure factor is
 * derived from that choice. State saved by GetState is restored through the constructor and Init.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective.SunEstimation;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.CameraExposureUtilities;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective
{
   internal class ReflectiveAndNonReflectiveAutoExposure : AutoExposure, IAutoExposure
   {
      /// <summary>
      /// Turns the 8-bit target plate intensity into the 12-bit mean luma given to the
      /// non-reflective controller, before the black offset is added.
      /// </summary>
      private const double Factor8BitTo12Bit = 16.0;
      /// <summary>
      /// Flash light is the unit for the sun estimate (sun light relative to flash), and with the
      /// value 1 it drops out of every formula here.
      /// </summary>
      private const double FlashIntensity = 1.0;

      /// <summary>
      /// Slots 0 and 1 are always in use. The default frame count equals the LPR slot index, 2, so
      /// slots 2 and 3 only run while an LPR request has raised the count to 4.
      /// </summary>
      private const int SequencerFrameIndexExtraFrameBetweenLprRequestAndNonReflective = 3;
      private const int SequencerFrameIndexForLpr = 2;
      private const int SequencerFrameIndexForNonReflectivePlates = 0;
      private const int SequencerFrameIndexForReflectivePlates = 1;

      private readonly ProportionalAutoExposureForNonReflective m_autoExposureForNonReflective;
      private readonly double m_blackOffset;
      private readonly IReadOnlyList<ExposureAndGain> m_exposureAndGainsForNonReflective;
      private readonly IReadOnlyList<ExposureAndGain> m_exposureAndGainsForReflective;
      private readonly ILogClient m_logClient;
      private readonly ISunEstimator m_sunEstimator;
      /// <summary>
      /// Number of further SetExposure calls before the frame count returns to 2; each accepted LPR
      /// request sets it to 10.
      /// </summary>
      private int m_countDownBeforeGoingBackToDefaultSequencerFrameCount;
      /// <summary>
      /// Target exposure factor for the reflective slot, recomputed on each non-reflective update
      /// and kept in the saved state; 0 means no value and selects level 0.
      /// </summary>
      private double m_exposureFactorForReflective;
      /// <summary>
      /// Coefficients of the two target-intensity curves, set in
      /// GetFromSettingsTheBehaviorWithRespectToSun and used on every plate update.
      /// </summary>
      private double m_k1;
      private double m_k2;
      private double m_k3;
      private double m_k4;
      /// <summary>
      /// Frame count sent with every repeated command; starting at 2 means only slots 0 and 1
      /// cycle.
      /// </summary>
      private int m_sequencerFrameCount = SequencerFrameIndexForLpr;

      public double? SunEstimation => m_sunEstimator.SunEstimation;

      public ReflectiveAndNonReflectiveAutoExposure(IAutoExposureControllableCamera camera,
                                                    AutoExposureSettings autoExposureSettings,
                                                    CameraExposureSettings exposureSettings,
                                                    string logPrefix,
                                                    ILogClient logger,
                                                    ILowOverheadFileLogger loggerForFileViewer,
                                                    ReflectiveAndNonReflectiveAutoExposureState autoExposureState)
         : base(camera, autoExposureSettings, null, logger, loggerForFileViewer, logPrefix)
      {
         m_logClient = logger;
         m_blackOffset = autoExposureSettings.BlackOffset;

         var exposureTimeMin = (TimeSpan)TimeSpanUtilities.FromMillisecondsAccurate(
            autoExposureSettings.ExposureTimeMinForReflectiveAndNonReflectivePlates);

         var exposureTimeMax = (TimeSpan)TimeSpanUtilities.FromMillisecondsAccurate(
            autoExposureSettings.ExposureTimeMaxForReflectiveAndNonReflectivePlates);

         Gain gainMin = Gain.FromDecibels(autoExposureSettings.GainMinForReflectiveAndNonReflectivePlates);

         Gain gainMax = Gain.FromDecibels(autoExposureSettings.GainMaxForReflectiveAndNonReflectivePlates);

         IReflectiveAndNonReflectiveExposureLevelsBuilder reflectiveAndNonReflectiveExposureLevelsBuilder =
            new ReflectiveAndNonReflectiveExposureLevelsBuilder(logger);

         // Both ladders start from the same time and gain limits; the builder narrows each maximum
         // time to fit the illuminator.
         reflectiveAndNonReflectiveExposureLevelsBuilder.GenerateExposureAndGains(autoExposureSettings,
            exposureTimeMin, exposureTimeMax,
            gainMin, gainMax, 
            out m_exposureAndGainsForNonReflective, out m_exposureAndGainsForReflective);

         m_sunEstimator = new DualFlashSunEstimator(
            new ReflectanceEvaluation.DualFlashSampleCollector(m_exposureAndGainsForNonReflective, logger));

         // A saved exposure factor is mapped to the nearest level in ratio, so a restore still
         // works if the ladder has changed.
         int initialExposureIndexForNonReflective =
            (autoExposureState == null)
            ? 0
            : GetExposureIndexClosestToExposureFactor(autoExposureState.ExposureFactorForNonReflective,
                                                      m_exposureAndGainsForNonReflective);

         m_autoExposureForNonReflective =
            new ProportionalAutoExposureForNonReflective(autoExposureSettings,
                                                         m_exposureAndGainsForNonReflective.Count,
                                                         initialExposureIndexForNonReflective);

         // An exposure count outside the tag encoder's range only logs an error; construction
         // continues.
         if (!ExposureTagEncoderDecoder.IsExposureCountValid(m_exposureAndGainsForNonReflective.Count) ||
             !ExposureTagEncoderDecoder.IsExposureCountValid(m_exposureAndGainsForReflective.Count))
         {
            logger.LogError(SourceName, "Too many exposure count", null);
         }

         // Init must come after the non-reflective controller is created, because its initial
         // repeated commands read that controller's current index.
         Init(autoExposureSettings, exposureSettings.ReflectiveAndNonReflectiveSettings, autoExposureState);
      }

      public override IAutoExposureState GetState()
      {
         // Exposure factors are saved rather than indices, so a restore can pick the closest level
         // on a rebuilt ladder.
         int exposureIndex = m_autoExposureForNonReflective.CurrentExposureIndex;
         double exposureFactorForNonReflective = ExposureFactorHelper.ComputeExposureFactor(m_exposureAndGainsForNonReflective[exposureIndex]);

         return new ReflectiveAndNonReflectiveAutoExposureState()
         {
            ExposureFactorForNonReflective = exposureFactorForNonReflective,
            ExposureFactorForReflective = m_exposureFactorForReflective,
            SunEstimation = m_sunEstimator.SunEstimation
         };
      }

      public void Init(AutoExposureSettings autoExposureSettings,
                       ReflectiveAndNonReflectiveCameraExposureSettings reflectiveAndNonReflectiveCameraExposureSettings,
                       ReflectiveAndNonReflectiveAutoExposureState autoExposureState)
      {
         // Must be set before InitializeRepeatedCommands, which picks the reflective level from
         // it; without state it is 0, which selects level 0.
         m_exposureFactorForReflective = autoExposureState?.ExposureFactorForReflective ?? 0.0;
         double? initialSunEstimation = autoExposureState?.SunEstimation;

         m_sunEstimator.Init(autoExposureSettings, initialSunEstimation);

         InitializeRepeatedCommands();

         // The k coefficients are only read when frames come back, so computing them after the
         // initial commands is enough.
         GetFromSettingsTheBehaviorWithRespectToSun(reflectiveAndNonReflectiveCameraExposureSettings);
      }

      public void SetExposure(AutoExposureInfo exposureInfo)
      {
         // The tag sent with a repeated command returns with the frame and identifies the slot or
         // the sun estimator that produced it.
         int exposureTagReceived = exposureInfo.ExposureIndex;
         var (exposureTagSource, exposureIndex) = ExposureTagEncoderDecoder.DecodeExposureTag(exposureTagReceived);

         // Every frame, whatever its source, goes to the sun estimator before any exposure is
         // recomputed.
         m_sunEstimator.Analyze(exposureInfo, exposureTagSource, exposureIndex);

         ExposureCustomField = GenerateInformationForCustomField(exposureInfo, exposureTagSource);

         // A non-null list is the sun estimator's own sequence; it is sent, and the per-plate
         // update is skipped for this frame.
         var exposurePerCameraFrame = m_sunEstimator.GetNextExposure(exposureInfo);

         if (exposurePerCameraFrame != null)
         {
            m_camera.SetExposureSequenceByAutoExposure(exposurePerCameraFrame, false);
         }
         else
         {
            // With no estimate yet, a sun value of 0 is used, so both targets sit at their
            // darkness values.
            double sunEstimation = m_sunEstimator.SunEstimation.GetValueOrDefault(0.0);

            switch (exposureTagSource)
            {
               case ExposureTagSource.ForReflectivePlates:
                  ComputeAndApplyNewExposureForReflectivePlates(exposureInfo);
                  break;
               case ExposureTagSource.ForNonReflectivePlates:
                  ComputeAndApplyNewExposureForNonReflectivePlates(exposureInfo, exposureIndex, sunEstimation);
                  break;
               case ExposureTagSource.ForSunEstimator:
                  LogForLogViewerAborted(exposureInfo);
                  break;
               // A frame with no tag source only resends both plate slots from the current state.
               case ExposureTagSource.None:
                  LogForLogViewerAborted(exposureInfo);
                  InitializeRepeatedCommands();
                  break;
               default:
                  throw new Exception("Unsupported exposureTagSource.");
            }
         }

         // Runs after the commands above, so they still use the frame count that was in effect
         // when this frame arrived.
         AfterAWhileStopUsingExposureRequestedByLpr();
      }

      public override void SetRequestedExposureIndexByLpr(AutoExposureInfo exposureInfo, int requestedExposureIndexByLpr)
      {
         // The normal update runs first, even when the requested index is rejected below.
         SetExposure(exposureInfo);

         if (requestedExposureIndexByLpr < 0 || requestedExposureIndexByLpr >= ExposureCountForLpr)
         {
            m_logClient.LogError(SourceName, $"Should only be called with a valid requestedExposureIndexByLpr ({requestedExposureIndexByLpr} is invalid).", null);
            return;
         }

         // A count of 4 brings in slot 2 with the requested LPR level and slot 3 with
         // non-reflective level 0.
         m_sequencerFrameCount = SequencerFrameIndexExtraFrameBetweenLprRequestAndNonReflective + 1;
         // The count stays raised through 10 more SetExposure calls; the 11th call after this one
         // restores a count of 2.
         m_countDownBeforeGoingBackToDefaultSequencerFrameCount = 10;

         ExposureAndGain exposureAndGainForLpr = m_exposureAndGainsForNonReflective[requestedExposureIndexByLpr];
         // The LPR slot's tag is the raw ladder index rather than a value from
         // ExposureTagEncoderDecoder, and the extra frame's tag is 0.
         int exposureLabelForLpr = requestedExposureIndexByLpr;

         int indexForExtraFrame = 0;
         ExposureAndGain exposureAndGainForExtraFrame = m_exposureAndGainsForNonReflective[indexForExtraFrame];

         LogForLogViewer(exposureInfo, exposureLabelForLpr, default(IrisCommand), null, requestedExposureIndexByLpr);

         m_camera.SetRepeatedExposureByAutoExposure(
            SequencerFrameIndexForLpr, m_sequencerFrameCount, new ExposureTimeGainFlashTag(
               exposureAndGainForLpr.ExposureTime, exposureAndGainForLpr.Gain,
               FlashIntensity, exposureLabelForLpr));

         m_camera.SetRepeatedExposureByAutoExposure(
            SequencerFrameIndexExtraFrameBetweenLprRequestAndNonReflective, m_sequencerFrameCount,
            new ExposureTimeGainFlashTag(exposureAndGainForExtraFrame.ExposureTime,
                                         exposureAndGainForExtraFrame.Gain,
                                         FlashIntensity, indexForExtraFrame));
      }

      /// <summary>
      /// LPR requests index the non-reflective ladder, so its size bounds a valid requested index.
      /// </summary>
      protected override int GetExposureCountForLpr()
      {
         return m_exposureAndGainsForNonReflective.Count;
      }

      protected override void SaveState(XmlWriter xmlWriter)
      {
         // Doubles are written in round-trip format so that they read back exactly.
         xmlWriter.WriteStartElement("ReflectiveAndNotReflectiveAutoExposure");

         xmlWriter.WriteElementString("m_exposureAndGainsForNonReflective",
            GenerateExposureAndGainDebugTable(m_exposureAndGainsForNonReflective));

         xmlWriter.WriteElementString("m_exposureAndGainsForReflective",
            GenerateExposureAndGainDebugTable(m_exposureAndGainsForReflective));

         xmlWriter.WriteElementString("m_k1", m_k1.ToString("R"));
         xmlWriter.WriteElementString("m_k2", m_k2.ToString("R"));
         xmlWriter.WriteElementString("m_k3", m_k3.ToString("R"));
         xmlWriter.WriteElementString("m_k4", m_k4.ToString("R"));
         xmlWriter.WriteElementString("m_exposureFactorForReflective", m_exposureFactorForReflective.ToString("R"));

         m_autoExposureForNonReflective.SaveState(xmlWriter);

         m_sunEstimator.SaveState(xmlWriter);

         xmlWriter.WriteEndElement();
      }

      /// <summary>
      /// Picks the level nearest in ratio by the smallest |log(fi / target)|. For factors 1, 2 and
      /// 4 with a target of 3, the distances are 1.10, 0.41 and 0.29, so index 2 wins; ties keep
      /// the earlier index.
      /// </summary>
      private static int GetExposureIndexClosestToExposureFactor(double exposureFactor, IReadOnlyList<ExposureAndGain> exposureAndGains)
      {
         // A non-positive target has no logarithm and stands for no saved value, so the first
         // level is used.
         if (exposureFactor <= 0.0)
         {
            return 0;
         }

         int indexToReturn = 0;
         double bestK = double.MaxValue;

         for (int i = 0; i < exposureAndGains.Count; ++i)
         {
            double fi = ExposureFactorHelper.ComputeExposureFactor(exposureAndGains[i]);
            double k = Math.Abs(Math.Log(fi / exposureFactor));

            if (k < bestK)
            {
               bestK = k;
               indexToReturn = i;
            }
         }

         return indexToReturn;
      }

      /// <summary>
      /// Maps a 0 to 100 setting linearly onto intensity 25 to 150: 0 gives 25, 50 gives 87.5 and
      /// 100 gives 150; values outside that range extrapolate.
      /// </summary>
      private static double MapSettingToIntensityValue(double settingPlateIntensity)
      {
         const double intensityMin = 25.0;
         const double intensityMax = 150.0;

         return (intensityMax - intensityMin) * (settingPlateIntensity / 100.0) + intensityMin;
      }

      /// <summary>
      /// Clamps x to 1..99 and divides the mid intensity 87.5 by 50·(100/x − 1). A setting of 50
      /// gives 87.5 / 50 = 1.75, 99 gives about 173 and 1 about 0.018; the clamp keeps the divisor
      /// finite and non-zero.
      /// </summary>
      private static double MapSettingToIntensityValueForReflectivePlatesInDarkness(double settingReflectivePlatesIntensityInDarkness)
      {
         double plateIntensity = MapSettingToIntensityValue(50);
         double x = Math.Max(1, Math.Min(99, settingReflectivePlatesIntensityInDarkness));

         double teDivTdMin = 50 * (1 / (x / 100.0) - 1);

         return plateIntensity / teDivTdMin;
      }

      /// <summary>
      /// Called once per SetExposure: it counts down after an LPR request, then drops the cycle
      /// back to slots 0 and 1.
      /// </summary>
      private void AfterAWhileStopUsingExposureRequestedByLpr()
      {
         if (m_countDownBeforeGoingBackToDefaultSequencerFrameCount > 0)
         {
            m_countDownBeforeGoingBackToDefaultSequencerFrameCount -= 1;
         }
         else
         {
            m_sequencerFrameCount = SequencerFrameIndexForLpr;
         }
      }

      private void ComputeAndApplyNewExposureForNonReflectivePlates(AutoExposureInfo exposureInfo,
                                                                    int exposureIndex, 
                                                                    double sunEstimation)
      {
         // The target runs from k1/k2 (the mapped darkness setting) at sun 0 towards k1 (the
         // mapped sunlight setting) as sun grows. For example, sunlight 50 and darkness 0 give k1
         // = 87.5 and k2 = 3.5, and at sun 1 the target is 87.5·2/4.5 ≈ 38.9.
         double plateIntensity = m_k1 * (sunEstimation + 1.0) / (sunEstimation + m_k2 * FlashIntensity);
         // A target of 38.9 becomes a mean luma of about 622 plus the black offset.
         m_autoExposureForNonReflective.TargetMeanLuma = Factor8BitTo12Bit * plateIntensity + m_blackOffset;
         int newExposureIndexNonReflective = m_autoExposureForNonReflective.GetNextExposure(exposureInfo, exposureIndex);

         ExposureAndGain newExposureAndGainNonReflective = m_exposureAndGainsForNonReflective[newExposureIndexNonReflective];

         SendRepeatedExposureToCamera(exposureInfo, ExposureTagSource.ForNonReflectivePlates,
            newExposureIndexNonReflective, newExposureAndGainNonReflective);

         // Same curve with the reflective coefficients: it approaches k3 in strong sun and equals
         // k3/k4 in darkness.
         double plateIntensityReflective = m_k3 * (sunEstimation + 1.0) / (sunEstimation + m_k4 * FlashIntensity);

         // Scales the new non-reflective factor by the ratio of the two targets; the reflective
         // slot applies it when its next frame returns.
         m_exposureFactorForReflective =
            ExposureFactorHelper.ComputeExposureFactor(newExposureAndGainNonReflective) *
            plateIntensityReflective / plateIntensity;
      }

      private void ComputeAndApplyNewExposureForReflectivePlates(AutoExposureInfo exposureInfo)
      {
         // Uses the factor derived at the last non-reflective update, nearest in ratio.
         int newExposureIndex = GetExposureIndexClosestToExposureFactor(m_exposureFactorForReflective, m_exposureAndGainsForReflective);

         ExposureAndGain newExposureAndGain = m_exposureAndGainsForReflective[newExposureIndex];

         SendRepeatedExposureToCamera(exposureInfo, ExposureTagSource.ForReflectivePlates, newExposureIndex, newExposureAndGain);
      }

      private string GenerateInformationForCustomField(AutoExposureInfo exposureInfo,
                                                       ExposureTagSource exposureTagSource)
      {
         string addedInformation = base.GenerateInformationForCustomField(exposureInfo);

         double? sunEstimation = m_sunEstimator.SunEstimation;

         if (sunEstimation != null)
         {
            // Shows sun as a share of total light, s/(s+1); a sun estimate of 3 prints S=0.7500.
            double sunFlux = sunEstimation.Value * FlashIntensity;
            double sunValue = sunFlux / (sunFlux + 1.0);

            addedInformation += string.Format(CultureInfo.InvariantCulture, ", S={0,6:F4}", sunValue);
         }

         // The decoded source is appended even when there is no sun estimate.
         return addedInformation + string.Format(CultureInfo.InvariantCulture, ", for={0}", exposureTagSource);
      }

      /// <summary>
      /// k1 and k3 are the sunlight targets, and k2 and k4 are chosen so that the curves in the
      /// exposure updates equal the darkness targets at sun 0.
      /// </summary>
      private void GetFromSettingsTheBehaviorWithRespectToSun(ReflectiveAndNonReflectiveCameraExposureSettings settings)
      {
         m_k1 = MapSettingToIntensityValue(settings.NonReflectivePlatesIntensityUnderSunlight);
         m_k2 = m_k1 / MapSettingToIntensityValue(settings.NonReflectivePlatesIntensityInDarkness);
         m_k3 = MapSettingToIntensityValue(settings.ReflectivePlatesIntensityUnderSunlight);
         m_k4 = m_k3 / MapSettingToIntensityValueForReflectivePlatesInDarkness(settings.ReflectivePlatesIntensityInDarkness);
      }

      /// <summary>
      /// Resends both plate slots at their current levels; used at Init and after a frame with no
      /// tag source.
      /// </summary>
      private void InitializeRepeatedCommands()
      {
         int exposureIndexReflective = GetExposureIndexClosestToExposureFactor(m_exposureFactorForReflective, m_exposureAndGainsForReflective);
         int exposureIndexNonReflective = m_autoExposureForNonReflective.CurrentExposureIndex;

         SendRepeatedExposureToCamera(null, ExposureTagSource.ForReflectivePlates, exposureIndexReflective,
            m_exposureAndGainsForReflective[exposureIndexReflective]);

         SendRepeatedExposureToCamera(null, ExposureTagSource.ForNonReflectivePlates, exposureIndexNonReflective,
            m_exposureAndGainsForNonReflective[exposureIndexNonReflective]);
      }

      private void SendRepeatedExposureToCamera(AutoExposureInfo exposureInfo, 
                                                ExposureTagSource exposureTagSource, 
                                                int newExposureIndex,
                                                ExposureAndGain newExposureAndGain)
      {
         // The encoded source and index let SetExposure route the returned frame back to the right
         // update.
         int exposureTagForRepeatedCommand = ExposureTagEncoderDecoder.GetExposureTagForRepeatedCommand(exposureTagSource, newExposureIndex);

         // Null when called from InitializeRepeatedCommands, which has no frame to log against.
         if (exposureInfo != null)
         {
            LogForLogViewer(exposureInfo, exposureTagForRepeatedCommand, default(IrisCommand), null, -1);
         }

         int sequencerFrameIndex;

         switch (exposureTagSource)
         {
            case ExposureTagSource.ForReflectivePlates:
               sequencerFrameIndex = SequencerFrameIndexForReflectivePlates;
               break;
            case ExposureTagSource.ForNonReflectivePlates:
               sequencerFrameIndex = SequencerFrameIndexForNonReflectivePlates;
               break;
            // Only the two plate slots take repeated commands here; the LPR slots are set in
            // SetRequestedExposureIndexByLpr.
            default:
               throw new Exception("Unsupported exposureTagSource.");
         }

         // Uses the current frame count, so during an LPR period the plate slots are also sent
         // with a count of 4.
         m_camera.SetRepeatedExposureByAutoExposure(sequencerFrameIndex, m_sequencerFrameCount,
            new ExposureTimeGainFlashTag(newExposureAndGain.ExposureTime, newExposureAndGain.Gain,
               FlashIntensity, exposureTagForRepeatedCommand));
      }
   }

   public class ReflectiveAndNonReflectiveAutoExposureState : IAutoExposureState
   {
      public double ExposureFactorForNonReflective { get; set; }

      public double ExposureFactorForReflective { get; set; }

      public double? SunEstimation { get; set; }
   }
}
