/*
 * Picks and builds the auto-exposure strategy for one camera. Fewer than two exposures give null.
 * Otherwise the reflective and non-reflective mode wins first, then a non-empty fixed sequence
 * forces the fixed sequence strategy, and then the configured type name decides; an empty or
 * unknown name falls back to Adaptive. Each strategy gets the shared log client and a new verbose
 * file logger for the camera.
 */
using System;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.PlateReader.AutoExposure.ReflectiveAndNonReflective;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    internal static class AutoExposureFactory
    {
        private const string SourceName = "Plate Reader";

        /// <summary>
        ///     Creates the appropriate auto exposure
        /// </summary>
        public static IAutoExposure Create(
            IAutoExposureControllableCamera camera,
            AutoExposureSettings autoExposureSettings,
            Configuration.CameraExposureSettings exposureSettings,
            System.Collections.Generic.IList<ExposureAndGain> exposureAndGains,
            IAutoExposureState autoExposureState,
            string cameraName)
        {
            // With zero or one exposure there is nothing to choose between, so neither a strategy
            // nor a logger is made.
            if (exposureAndGains == null || exposureAndGains.Count <= 1)
            {
                return null;
            }

            AutoExposureType autoExposureType;
            if (exposureSettings.ExposureMode == Configuration.ExposureMode.ReflectiveAndNonReflective)
            {
                autoExposureType = AutoExposureType.ReflectiveAndNonReflective;
            }
            else
            {
                // if sequence is defined, force to FixedSequence
                if (autoExposureSettings.FixedSequenceExposures != null && autoExposureSettings.FixedSequenceExposures.Length > 0)
                {
                    autoExposureType = AutoExposureType.FixedSequence;
                }
                else
                {
                    var type = autoExposureSettings.AutoExposureType;
                    if (string.IsNullOrEmpty(type))
                    {
                        autoExposureType = AutoExposureType.Adaptive;
                    }
                    else
                    {
                        try
                        {
                            // Parsing ignores case. A name that matches no member throws, and the
                            // error is logged before falling back to Adaptive.
                            autoExposureType = (AutoExposureType) Enum.Parse(typeof(AutoExposureType), type, true);
                        }
                        catch (Exception exception)
                        {
                            Log.LogError(SourceName, "Invalid auto exposure type: " + type, exception);
                            autoExposureType = AutoExposureType.Adaptive;
                        }
                    }
                }
            }

            var logClient = Log.LogClient;

            // The initializer sets MaxEntryCount before any strategy constructor reads it to size
            // the header interval.
            var lowOverheadFileLogger = new LowOverheadFileLogger(AutoExposure.VerboseLogSourceName, cameraName) {MaxEntryCount = autoExposureSettings.LoggerMaximumEntries};

            IAutoExposure autoExposure;
            switch (autoExposureType)
            {
                // None yields null, which is still reported as initialized below.
                case AutoExposureType.None:
                    autoExposure = null;
                    break;
                case AutoExposureType.Adaptive:
                    autoExposure = new AdaptiveAutoExposure(camera, autoExposureSettings, exposureAndGains, logClient, lowOverheadFileLogger, cameraName);
                    break;
                case AutoExposureType.FixedSequence:
                    autoExposure = new FixedSequenceAutoExposure(camera, autoExposureSettings, exposureAndGains, logClient, lowOverheadFileLogger, cameraName);
                    break;
                case AutoExposureType.QualityBased:
                    autoExposure = new QualityBasedAutoExposure(camera, autoExposureSettings, exposureAndGains, logClient, lowOverheadFileLogger, cameraName);
                    break;
                case AutoExposureType.ReflectiveAndNonReflective:
                    // A saved state of another type, or no state, reaches the constructor as null.
                    autoExposure = new ReflectiveAndNonReflectiveAutoExposure(camera, autoExposureSettings, exposureSettings, cameraName, logClient, lowOverheadFileLogger, autoExposureState as ReflectiveAndNonReflectiveAutoExposureState);
                    break;
                default:
                    // Reached only for an enum value that has no case here.
                    throw new Exception("Unknown auto-exposure type.");
            }

            // Logged for every outcome that returns, including None.
            Log.LogInformation(SourceName, $"AutoExposure for {cameraName} initialized with {autoExposureType}");

            return autoExposure;
        }
    }
}
