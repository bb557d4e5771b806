using System;
using System.Drawing;
using System.IO;
using QualaZo.Common.Utilities.Calibration;
using QualaZo.Common.Utilities.Calibration.Interface;

namespace QualaZo.Calibration
{
    /// <summary>
    /// Factory class for calibration creation.
    /// </summary>
    internal class CalibrationFactory : ICalibrationFactory
    {
        /// <summary>
        /// Get default calibration directory.
        /// </summary>
        /// <returns>Folder to save calibration data.</returns>
        public string GetCalibrationDirectory()
        {
            string exeFolder = AppDomain.CurrentDomain.BaseDirectory;
            string calibFolder = Path.Combine(exeFolder, "Calibration");

            while (!Directory.Exists(calibFolder))
            {
                exeFolder = Path.GetDirectoryName(exeFolder);
                if (string.IsNullOrEmpty(exeFolder))
                {
                    calibFolder = DefaultCalibrationDirectory();
                    break;
                }

                calibFolder = Path.Combine(exeFolder, "Calibration");
            }

            return calibFolder;
        }

        /// <summary>
        /// Get a calibration context from a directory and indicate cameraIndex.
        /// </summary>
        /// <param name="directory">Directory containing calibration files.</param>
        /// <param name="cameraIndex">Camera Index.</param>
        /// <returns>Calibration Context.
        /// NOTE: Must manually initialize Context and Lpr calibration images sizes via ICalibrationTransformerForImageCropAndScale.TransformForSharps().
        /// </returns>
        public ICalibrationContext CreateFromFiles(string directory, int cameraIndex)
        {
            return Common.Utilities.Calibration.CalibrationContext.FromFiles(directory, cameraIndex);
        }

        public ICalibrationContext CreateFromFiles(string directory, int cameraIndex, Size lprImageSize, Size contextImageSize)
        {
            return CalibrationContext.FromFiles(directory, cameraIndex, lprImageSize, contextImageSize);
        }

        public ICalibrationContext CreateFromCompressedData(byte[] calibrationData)
        {
            return CalibrationContext.FromCompressedData(calibrationData);
        }

        private static string DefaultCalibrationDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calibration");
        }
    }
}
