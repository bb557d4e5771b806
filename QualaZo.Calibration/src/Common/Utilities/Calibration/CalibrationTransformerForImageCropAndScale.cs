using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.Common.Utilities.Calibration
{
    /// <summary>
    /// Calibration transformers due to change in image properties.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public static class CalibrationTransformerForImageCropAndScale
    {
        /// <summary>
        /// Given the calibration for an image, returns the calibration corresponding to
        /// the same image cropped.
        /// </summary>
        /// <param name="originalCalibration">Calibration parameters of the original image.</param>
        /// <param name="newImageSize">Size of the image after cropping.</param>
        /// <returns>Calibration for the image after cropping.</returns>
        public static CalibrationParameters TransformBecauseImageIsCroppedOnAllSides(CalibrationParameters originalCalibration, System.Drawing.Size newImageSize)
        {
            // we assume here that newImageSize < imageSize (i.e., we crop the
            // image without resizing), but the formulaes below could be used
            // even if this would not be respected
            Point2d centerNew = new Point2d(0.5 * (originalCalibration.ImageSize.Width - 1), 0.5 * (originalCalibration.ImageSize.Height - 1));
            Point2d centerCropped = new Point2d(0.5 * (newImageSize.Width - 1), 0.5 * (newImageSize.Height - 1));


            CalibrationParameters resCalibrationParameters = originalCalibration.Clone();
            resCalibrationParameters.OpticalCenter = originalCalibration.OpticalCenter + (centerCropped - centerNew);
            resCalibrationParameters.ImageSize = newImageSize;
            return resCalibrationParameters;
        }

        /// <summary>
        /// Given the calibration for an image, returns the calibration corresponding to
        /// the same image resized.
        /// </summary>
        /// <param name="originalCalibration">Calibration parameters of the original image.</param>
        /// <param name="newImageSize">Size of the image after scaling.</param>
        /// <returns>Calibration for the image after scaling.</returns>
        public static CalibrationParameters TransformBecauseImageIsScaled(CalibrationParameters originalCalibration, System.Drawing.Size newImageSize)
        {
            CalibrationParameters resCalibrationParameters = originalCalibration.Clone();
            float xScaleRatio = (float)newImageSize.Width / originalCalibration.ImageSize.Width;
            float yScaleRatio = (float)newImageSize.Height / originalCalibration.ImageSize.Height;
            resCalibrationParameters.OpticalCenter = new Point2d(originalCalibration.OpticalCenter.X * xScaleRatio, originalCalibration.OpticalCenter.Y * yScaleRatio);

            resCalibrationParameters.ImageSize = newImageSize;
            resCalibrationParameters.CameraSensorElementSize = new System.Drawing.SizeF(originalCalibration.CameraSensorElementSize.Width / xScaleRatio, originalCalibration.CameraSensorElementSize.Height / yScaleRatio);

            return resCalibrationParameters;
        }

        /// <summary>
        /// Modifies the calibration context for sharps, to take account for the cropping
        /// for LPR and the scaling for context.
        /// </summary>
        /// <param name="originalCalibrationContext">The original calibration context for full images.</param>
        /// <param name="newLprImageSize">The size of LPR image in calibrationInfo.</param>
        /// <param name="newContextImageSize">The size of context image in calibrationInfo.</param>
        /// <returns>A new calibration context including the previous lpr calibration cropped and context calibration scaled.</returns>
        public static CalibrationContext TransformForSharps(CalibrationContext originalCalibrationContext, System.Drawing.Size newLprImageSize, System.Drawing.Size newContextImageSize)
        {
            return new CalibrationContext(TransformBecauseImageIsCroppedOnAllSides(originalCalibrationContext.LprCalibrationParameters, newLprImageSize), originalCalibrationContext.ContextCalibrationParameters != null ? TransformBecauseImageIsScaled(originalCalibrationContext.ContextCalibrationParameters, newContextImageSize) : null);
        }
    }
}
