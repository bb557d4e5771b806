using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using QualaZo.Common.Utilities.Calibration.Interface;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.Common.Utilities.Calibration
{
    /// <summary>
    /// Context containing the LPR and Context calibration data.
    /// </summary>
    public class CalibrationContext: ICalibrationContext
    {
        private const string LprCalibrationFileNameFirst = "lpr.calib";
        private const string ContextCalibrationFileNameFirst = "context.calib";

        private readonly CalibrationParameters m_contextCalibrationParameters;
        private readonly CalibrationParameters m_lprCalibrationParameters;

        /// <summary>
        /// Context side calibration params
        /// </summary>
        public ICalibrationParameters Context { get { return m_contextCalibrationParameters; } }

        /// <summary>
        /// Lpr side calibration params
        /// </summary>
        public ICalibrationParameters Lpr { get { return m_lprCalibrationParameters; } }

        /// <summary>
        /// Context side calibration params
        /// </summary>
        public CalibrationParameters ContextCalibrationParameters { get { return m_contextCalibrationParameters; } }
        /// <summary>
        /// Lpr side calibration params
        /// </summary>
        public CalibrationParameters LprCalibrationParameters { get { return m_lprCalibrationParameters; } }

        /// <summary>
        /// User serial number comment.
        /// Updating the serial number comment updates both the Context and Lpr calibration files.
        /// </summary>
        public string SerialNumberComment
        {
            get
            {
                return m_lprCalibrationParameters != null
                    ? m_lprCalibrationParameters.SerialNumberComment
                    : m_contextCalibrationParameters?.SerialNumberComment;
            }
            set
            {
                if (m_lprCalibrationParameters != null)
                {
                    m_lprCalibrationParameters.SerialNumberComment = value;
                }
                if (m_contextCalibrationParameters != null)
                {
                    m_contextCalibrationParameters.SerialNumberComment = value;
                }
            }
        }

        /// <summary>
        /// User PoseEstimation comment.
        /// Updating the PoseEstimation comment updates both the Context and Lpr calibration files.
        /// </summary>
        public string PoseEstimationComment
        {
            get
            {
                return m_lprCalibrationParameters != null
                    ? m_lprCalibrationParameters.PoseEstimationComment
                    : m_contextCalibrationParameters?.PoseEstimationComment;
            }
            set
            {
                if (m_lprCalibrationParameters != null)
                {
                    m_lprCalibrationParameters.PoseEstimationComment = value;
                }
                if (m_contextCalibrationParameters != null)
                {
                    m_contextCalibrationParameters.PoseEstimationComment = value;
                }
            }
        }

        /// <summary>
        /// Initialize a calibration context.
        /// </summary>
        /// <param name="lprCalibrationParameters">LPR calibration data.</param>
        /// <param name="contextCalibrationParameters">Context calibration data.</param>
        public CalibrationContext(CalibrationParameters lprCalibrationParameters,
                                  CalibrationParameters contextCalibrationParameters)
        {
            m_lprCalibrationParameters = lprCalibrationParameters;
            m_contextCalibrationParameters = contextCalibrationParameters;
        }

        /// <summary>
        /// Load calibration from files.
        /// </summary>
        /// <param name="directory">Directory containing the calibration files.</param>
        /// <param name="cameraIndex">Camera Index.</param>
        /// <returns>Calibration Context</returns>
        public static CalibrationContext FromFiles(string directory, int cameraIndex)
        {
            if (directory == null)
            {
                return null;
            }

            try
            {
                var lprFilePath = Path.Combine(directory, LprCalibrationFileName(cameraIndex));
                var contextFilePath = Path.Combine(directory, ContextCalibrationFileName(cameraIndex));
                bool existsLprFile = File.Exists(lprFilePath);
                bool existsContextFile = File.Exists(contextFilePath);
                // Require at least one calibration file to exist to create a valid context.
                if (!existsLprFile && !existsContextFile)
                {
                    return null;
                }
                var lpr = existsLprFile
                    ? CalibrationParameters.FromCalibrationFile(lprFilePath)
                    : null;
                var context = existsContextFile
                    ? CalibrationParameters.FromCalibrationFile(contextFilePath)
                    : null;
                return new CalibrationContext(lpr, context);
            }
            catch { return null; }
        }

        /// <summary>
        /// Load calibration from files, additionally having the context create the imageSize registration.
        /// NOTE: Imagesize parameters are required, or image size can alternatively be set via the 'CalibrationTransformerForImageCropAndScale' utility class.
        /// </summary>
        /// <param name="directory">Directory containing the calibration files.</param>
        /// <param name="cameraIndex">Camera Index.</param>
        /// <param name="lprImageSize">Lpr Image Size.</param>
        /// <param name="contextImageSize">Context Image Size.</param>
        /// <returns>Calibration Context</returns>
        public static CalibrationContext FromFiles(string directory, int cameraIndex, Size lprImageSize, Size contextImageSize)
        {
            var context = FromFiles(directory, cameraIndex);
            if (context == null)
            {
                return null;
            }

            if (lprImageSize.IsEmpty && context.Lpr != null)
            {
                lprImageSize = context.Lpr.ImageSize;
            }

            if (contextImageSize.IsEmpty && context.Context != null)
            {
                contextImageSize = context.Context.ImageSize;
            }

            // Update imagesizes directly without having to save the calibration context file.
            return CalibrationTransformerForImageCropAndScale.TransformForSharps(context, lprImageSize, contextImageSize);
        }

        /// <summary>
        /// Load calibration from a compressed data stream.
        /// </summary>
        /// <param name="compressedData">Compressed Calibration data</param>
        /// <returns>Calibration Context</returns>
        public static CalibrationContext FromCompressedData(byte[] compressedData)
        {
            try
            {
                CalibrationParameters lprParameters, contextParameters;
                CalibrationParameters.ReadCompressedCalibrationData(compressedData, out lprParameters, out contextParameters);
                return new CalibrationContext(lprParameters, contextParameters);
            }
            catch { return null; }
        }

        /// <summary>
        /// Build calibration context from serialized calibration text.
        /// </summary>
        /// <param name="lprData">Serialized Lpr calibration text.</param>
        /// <param name="contextData">Serialized Context calibration text.</param>
        /// <returns>Calibration Context</returns>
        public static CalibrationContext BuildFromData(string lprData, string contextData)
        {
            try
            {
                CalibrationParameters lpr = null;
                if (!string.IsNullOrEmpty(lprData))
                {
                    lpr = CalibrationParameters.FromCalibrationText(lprData);
                }

                CalibrationParameters context = null;
                if (!string.IsNullOrEmpty(contextData))
                {
                    context = CalibrationParameters.FromCalibrationText(contextData);
                }

                return new CalibrationContext(lpr, context);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Save both Context and Lpr calibration files to a directory.
        /// If no calibration files exist in the directory, new files are created.
        /// If only one of the calibration files exists in the directory, only that file is overwritten.
        /// </summary>
        /// <param name="directory">Directory Path to save calibration files.</param>
        /// <param name="cameraIndex">Camera Index to save calibration as.</param>
        /// <param name="serialNumberComment">User comment saved with calibration file.</param>
        public void Save(string directory, int cameraIndex, string serialNumberComment)
        {
            SerialNumberComment = serialNumberComment;
            Save(directory, cameraIndex);
        }

        /// <summary>
        /// Save both Context and Lpr calibration files to a directory.
        /// If no calibration files exist in the directory, new files are created.
        /// If only one of the calibration files exists in the directory, only that file is overwritten.
        /// </summary>
        /// <param name="directory">Directory Path to save calibration files.</param>
        /// <param name="cameraIndex">Camera Index to save calibration as.</param>
        public void Save(string directory, int cameraIndex)
        {
            var lprFilename = Path.Combine(directory, LprCalibrationFileName(cameraIndex));
            var contextFilename = Path.Combine(directory, ContextCalibrationFileName(cameraIndex));
            m_lprCalibrationParameters?.WriteCalibrationFile(lprFilename);
            m_contextCalibrationParameters?.WriteCalibrationFile(contextFilename);
        }

        /// <summary>
        /// Deletes the calibration files in the directory for a specified cameraIndex.
        /// </summary>
        /// <param name="directory">Directory Path containing the calibration files.</param>
        /// <param name="cameraIndex">Camera Index of the calibration to delete.</param>
        public static void Delete(string directory, int cameraIndex)
        {
            var lprFilename = Path.Combine(directory, LprCalibrationFileName(cameraIndex));
            var contextFilename = Path.Combine(directory, ContextCalibrationFileName(cameraIndex));
            if (File.Exists(lprFilename))
            {
                File.Delete(lprFilename);
            }

            if (File.Exists(contextFilename))
            {
                File.Delete(contextFilename);
            }

        }

        /// <summary>
        /// Find corresponding points in the context for points measured in the LPR side.
        /// Assumes points are lying on the ground plane.
        /// </summary>
        /// <param name="lprPoints">Points measured in the LPR camera.</param>
        /// <returns>Corresponding points in the context camera.</returns>
        public List<PointF> FindCorrespondenceLprToContext(IEnumerable<PointF> lprPoints)
        {
            var corrPoints = new List<PointF>();
            foreach (var lprPoint in lprPoints)
            {
                var wp = LprCalibrationParameters.ImageToWorld(new Point2d(lprPoint), 0);
                if (wp == null)
                {
                    throw new CalibrationParameters.ConvertingPointOverTheHorizonException();
                }

                var p = m_contextCalibrationParameters.WorldToImage(wp.Value);
                if (p == null)
                {
                    throw new CalibrationParameters.ConvertingPointOverTheHorizonException();
                }
                corrPoints.Add(p.Value.ToPointF());
            }

            return corrPoints;
        }

        #region Private Methods

        private static string LprCalibrationFileName(int cameraIndex)
        {
            return FilenameWithCameraIndex(LprCalibrationFileNameFirst, cameraIndex);
        }

        private static string ContextCalibrationFileName(int cameraIndex)
        {
            return FilenameWithCameraIndex(ContextCalibrationFileNameFirst, cameraIndex);
        }

        private static string FilenameWithCameraIndex(string filename, int calibrationIndex)
        {
            if (calibrationIndex < 1)
            {
                throw new ArgumentException("Invalid calibrationIndex");
            }

            // First calibration files don't have an index appended
            if (calibrationIndex == 1)
            {
                return filename;
            }

            // Remove the .calib part and append the cameraIndex for every calibration file
            return Path.GetFileNameWithoutExtension(filename) + calibrationIndex + Path.GetExtension(filename);
        }
        #endregion

    }
}
