/*
 * Pairs a flash-off frame with the next flash-on frame taken at the same exposure index, and
 * raises SampleCollected with the resulting reflectance sample. Once the interval since the last
 * sequence has passed, GetNextExposure requests one frame. That frame reuses the exposure and gain
 * of the latest non-reflective frame and is tagged ForSunEstimator. Analyze then stores it as the
 * flash-off sample and pairs it with the next ForNonReflectivePlates frame. Each successful pair
 * counts toward lengthening the interval from one to five seconds.
 */
using System;
using System.Collections.Generic;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective.ReflectanceEvaluation
{
	/// <summary>
	/// Class to analyze samples taken when the dual flash tags are triggered (recorded in AutoExposureInfo),
	/// and to notify whenever a new DualFlashReflectanceSample was collected.
	/// </summary>
	public class DualFlashSampleCollector : IDualFlashSampleCollector
	{
		private readonly TimeSpan m_delayBetweenDualFlashSequencesInitial = TimeSpan.FromSeconds(1);
		private readonly TimeSpan m_delayBetweenDualFlashSequencesSteadyState = TimeSpan.FromSeconds(5);
		/// <summary>
		/// Sequences are requested at least one second apart until 20 samples have been collected,
		/// then at least five seconds apart.
		/// </summary>
		private readonly int m_sampleCountToReachSteadyState = 20;
		private readonly IReadOnlyList<ExposureAndGain> m_exposureAndGainsForNonReflective;
		private readonly ILogClient m_logger;
		private TimeSpan m_delayBetweenDualFlashSequences;
		/// <summary>
		/// Null until the first ForNonReflectivePlates frame is analyzed; until then
		/// GetNextExposure returns null, and afterwards it uses this value to index
		/// m_exposureAndGainsForNonReflective.
		/// </summary>
		private int? m_exposureIndexOfLastFrameForNonReflectivePlates;
		private Sample? m_flashOffSample;
		private int m_initialSampleCount;
		private TimeSpan? m_timeOfLastDualFlashSequence;

		/// <summary>
		/// Constructor;
		/// </summary>
		/// <param name="exposureAndGainsForNonReflective">list of exposure and gain for non reflective plates</param>
		/// <param name="logger">A logger.</param>
		public DualFlashSampleCollector(IReadOnlyList<ExposureAndGain> exposureAndGainsForNonReflective, ILogClient logger)
		{
			m_exposureAndGainsForNonReflective = exposureAndGainsForNonReflective;
			m_logger = logger;
			m_delayBetweenDualFlashSequences = m_delayBetweenDualFlashSequencesInitial;
			m_initialSampleCount = 0;
		}

		/// <inheritdoc cref="IDualFlashSampleCollector"/>
		public event Action<DualFlashReflectanceSample> SampleCollected;

		/// <inheritdoc cref="IDualFlashSampleCollector"/>
		public void Analyze(AutoExposureInfo exposureInfo, ExposureTagSource exposureTagSource, int exposureIndex)
		{
			var currentSample = new Sample(exposureInfo.TimeStamp, exposureIndex, exposureInfo.ImageAverageGray);
			if (exposureTagSource == ExposureTagSource.ForSunEstimator)
			{
				// Only the first flash-off frame is kept; later ones are ignored until a
				// non-reflective frame consumes or discards it.
				if (!m_flashOffSample.HasValue)
				{
					m_flashOffSample = currentSample;
				}
			}
			else if (exposureTagSource == ExposureTagSource.ForNonReflectivePlates)
			{
				m_exposureIndexOfLastFrameForNonReflectivePlates = exposureIndex;

				if (m_flashOffSample.HasValue)
				{
					var imageTakenWithFlashOn  = currentSample;
					var reflectanceSample = CreateDualFlashReflectanceSample(m_flashOffSample.Value, imageTakenWithFlashOn);
					if (reflectanceSample != null)
					{
						SampleCollected?.Invoke(reflectanceSample);
						AdjustDelayBetweenSamples();
					}

					// Cleared even when no sample was produced, for example on mismatched exposure
					// indices, so a stale flash-off frame is not paired with a later frame.
					m_flashOffSample = null;
				}
			}
		}

		/// <inheritdoc cref="IDualFlashSampleCollector"/>
		public IReadOnlyList<ExposureTimeGainFlashTag> GetNextExposure(AutoExposureInfo exposureInfo)
		{
			// This runs before the index check, so the interval timer restarts even when no
			// exposure can be built yet.
			if (!ShouldGenerateDualFlashSequence(exposureInfo.TimeSpan))
			{
				return null;
			}

			if (!m_exposureIndexOfLastFrameForNonReflectivePlates.HasValue)
			{
				return null;
			}

			var exposureIndex = m_exposureIndexOfLastFrameForNonReflectivePlates.Value;
			var exposureAndGain = m_exposureAndGainsForNonReflective[exposureIndex];

			var nextExposure = new []
			{
				new ExposureTimeGainFlashTag(
					exposureAndGain.ExposureTime,
					exposureAndGain.Gain,
					0.0,
					ExposureTagEncoderDecoder.GetExposureTagForRepeatedCommand(ExposureTagSource.ForSunEstimator, exposureIndex))
			};

			return nextExposure;
		}

		private void AdjustDelayBetweenSamples()
		{
			if (m_initialSampleCount < m_sampleCountToReachSteadyState)
			{
				m_initialSampleCount++;
				// The counter stops at m_sampleCountToReachSteadyState, so the switch to the
				// steady-state delay happens once, and the delay does not go back to the initial
				// value.
				if (m_initialSampleCount >= m_sampleCountToReachSteadyState)
				{
					m_delayBetweenDualFlashSequences = m_delayBetweenDualFlashSequencesSteadyState;
				}
			}
		}

		private DualFlashReflectanceSample CreateDualFlashReflectanceSample(Sample flashOffSample, Sample sampleTakenAfterFlashOff)
		{
			var exposureIndex = flashOffSample.ExposureIndex;
			double imageAverageGrayFlashOn;
			// Both frames must share an exposure index, because the exposure factor is taken from
			// that single index; for indices 3 and 4, the pair is logged and dropped.
			if (sampleTakenAfterFlashOff.ExposureIndex == exposureIndex)
			{
				imageAverageGrayFlashOn = sampleTakenAfterFlashOff.ImageAverageGray;
			}
			else
			{
				m_logger.LogDebug("Auto Exposure (Verbose)",
					string.Format("Skipped creation of DualFlashReflectanceSample. Exposure indices are {0} and {1}", exposureIndex, sampleTakenAfterFlashOff.ExposureIndex));
				return null;
			}

			if (exposureIndex < 0 || exposureIndex >= m_exposureAndGainsForNonReflective.Count)
			{
				m_logger.LogWarning("Plate Reader", string.Format("Invalid exposure index {0}", exposureIndex));
				return null;
			}
			var exposureAndGain = m_exposureAndGainsForNonReflective[exposureIndex];
			var exposureFactor = ExposureFactorHelper.ComputeExposureFactor(exposureAndGain);

			return new DualFlashReflectanceSample(
				sampleTakenAfterFlashOff.TimeStamp,
				flashOffSample.TimeStamp,
				imageAverageGrayFlashOn,
				flashOffSample.ImageAverageGray,
				exposureFactor);
		}

		private bool ShouldGenerateDualFlashSequence(TimeSpan currentTime)
		{
			// The first call only starts the timer. With a one-second delay, a call at 10 s
			// records 10 s and returns false, a call at 10.5 s returns false, and a call at 11 s
			// returns true and restarts the timer from 11 s.
			if (!m_timeOfLastDualFlashSequence.HasValue)
			{
				m_timeOfLastDualFlashSequence = currentTime;
			}

			if (currentTime - m_timeOfLastDualFlashSequence.Value < m_delayBetweenDualFlashSequences)
			{
				return false;
			}

			m_timeOfLastDualFlashSequence = currentTime;
			return true;
		}

		/// <summary>
		/// Holds one analyzed frame: its time stamp, the exposure index it was taken with, and its
		/// average gray.
		/// </summary>
		private struct Sample
		{
			public readonly double ImageAverageGray;
			public readonly int ExposureIndex;
			public readonly DateTime TimeStamp;

			public Sample(DateTime timeStamp, int exposureIndex, double imageAverageGray)
			{
				TimeStamp = timeStamp;
				ExposureIndex = exposureIndex;
				ImageAverageGray = imageAverageGray;
			}
		}
	}
}
