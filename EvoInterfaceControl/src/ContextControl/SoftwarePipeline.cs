/*
 * Runs the software image pipeline for each frame. ProcessImage either forwards the raw bytes
 * unchanged (complete bypass) or unpacks them to 12-bit pixels and passes them to the
 * fixed-pattern-noise remover. That remover's CorrectedImageReady event then drives smoothing, a
 * 12-to-10-bit shift and the colour pipeline into an NV12 buffer, and ProcessedImageReady is
 * raised. The intermediate and output buffers are allocated once and reused for every frame.
 */
using System;
using System.Drawing;

namespace EvoInterfaceControl.ContextControl
{
    internal class SoftwarePipeline
    {
        private readonly ColorPipeline m_colorPipeline;
        private readonly ISoftwarePipelineConfigurationSource m_configurationSource;
        private readonly FixedPatternNoiseRemover m_fixedPatternNoiseRemover;
        /// <summary>
        /// Reused output buffer: every ProcessedImageReady handler receives this same array, which
        /// the next frame overwrites.
        /// </summary>
        private readonly Nv12Image m_packedImage;
        private readonly Mono16Image m_smoothedImage;
        /// <summary>
        /// Holds the unpacked 12-bit frame before noise removal.
        /// </summary>
        private readonly Mono16Image m_tmpImage12;

        public event NewContextImageReceivedDelegate ProcessedImageReady;

        public SoftwarePipeline(Size size, ColorAdaptationMatrices colorAdaptationMatrices, ISoftwarePipelineConfigurationSource configurationSource)
        {
            m_configurationSource = configurationSource;

            m_fixedPatternNoiseRemover = new FixedPatternNoiseRemover(size);
            m_colorPipeline = new ColorPipeline(size, colorAdaptationMatrices);

            // Width must be even; Convert8844To1212 also unpacks pixels in pairs.
            if (size.Width % 2 != 0)
                throw new Exception("Can only support even width");
            m_packedImage = new Nv12Image(size);

            m_smoothedImage = new Mono16Image(size);
            m_tmpImage12 = new Mono16Image(size);

            m_fixedPatternNoiseRemover.CorrectedImageReady += OnFixedPatternNoiseRemoverCorrectedImageReady;
        }

        private void OnFixedPatternNoiseRemoverCorrectedImageReady(Mono16Image offsetCorrectedImage, Mono8Image needsSpatialCorrection, IContextImageMetaData metaData)
        {
            var colorPipelineParameters = m_configurationSource.GetSoftwareColorPipelineParameters(metaData);
            double smoothStrength = colorPipelineParameters.RawSmoothingStrength;
            // The smoothing strength comes from the same per-frame colour parameters that are
            // passed to the colour pipeline below.
            RawSmoother.Process(offsetCorrectedImage, needsSpatialCorrection, m_smoothedImage, smoothStrength);
            // Done in place: each element is read before it is written at the same index, so the
            // source and the destination can be one image.
            Convert12To10ByShifting(m_smoothedImage, m_smoothedImage);
            m_colorPipeline.Process(m_smoothedImage, m_packedImage, metaData, colorPipelineParameters);
            // Copying the handler to a local first means an unsubscribe between the null check and
            // the call cannot cause a null call.
            var processedImageReady = ProcessedImageReady;
            if (processedImageReady != null) processedImageReady(m_packedImage.Pixels, metaData);
        }

        public void ProcessImage(byte[] pixels, IContextImageMetaData metaData)
        {
            // In bypass mode the caller's packed bytes are handed on untouched, and none of the
            // pipeline buffers are used.
            var completeBypass = m_configurationSource.GetSoftwareCompleteBypass(metaData);
            if (completeBypass)
            {
                var processedImageReady = ProcessedImageReady;
                if (processedImageReady != null) processedImageReady(pixels, metaData);
                return;
            }

            Convert8844To1212(pixels, m_tmpImage12);

            var parameters = m_configurationSource.GetSoftwareFixedPatternNoiseRemovalParameters(metaData);
            m_fixedPatternNoiseRemover.ProcessImage(m_tmpImage12, metaData, parameters);
        }

        public void UpdateFixedPatternNoiseCalibrationData(FixedPatternNoiseCalibrationData calibrationData)
        {
            m_fixedPatternNoiseRemover.UpdateFixedPatternNoiseCalibrationData(calibrationData);
        }

        /// <summary>
        /// Dropping two low bits maps 10-bit values to 8-bit, for example 1023 becomes 255.
        /// </summary>
        internal static unsafe void Convert10To8ByShifting(Mono16Image image10, Mono8Image image8)
        {
            if (image8.Size != image10.Size)
                throw new Exception();

            var pixelCount = image8.Pixels.Length;
            fixed (byte* output8Ptr = image8.Pixels)
            fixed (ushort* input10Ptr = image10.Pixels)
            {
                for (var i = 0; i < pixelCount; ++i)
                {
                    output8Ptr[i] = (byte)(input10Ptr[i] >> 2);
                }
            }
        }

        internal static unsafe void Convert12To10ByShifting(Mono16Image image12, Mono16Image image10)
        {
            if (image12.Size != image10.Size)
                throw new Exception();

            var pixelCount = image12.Pixels.Length;
            fixed (ushort* input12Ptr = image12.Pixels)
            fixed (ushort* output10Ptr = image10.Pixels)
            {
                for (var i = 0; i < pixelCount; ++i)
                {
                    // For example 4095 becomes 1023.
                    output10Ptr[i] = (ushort)(input12Ptr[i] >> 2);
                }
            }
        }

        internal static unsafe void Convert12To8ByShifting(Mono16Image image12, Mono8Image image8)
        {
            if (image8.Size != image12.Size)
                throw new Exception();

            var pixelCount = image8.Pixels.Length;
            fixed (byte* output8Ptr = image8.Pixels)
            fixed (ushort* input12Ptr = image12.Pixels)
            {
                for (var i = 0; i < pixelCount; ++i)
                {
                    // For example 4095 becomes 255.
                    output8Ptr[i] = (byte)(input12Ptr[i] >> 4);
                }
            }
        }

        internal static unsafe void Convert8To12ByShifting(Mono8Image image8, Mono16Image image12)
        {
            if (image8.Size != image12.Size)
                throw new Exception();

            var pixelCount = image8.Pixels.Length;
            fixed (byte* input8Ptr = image8.Pixels)
            fixed (ushort* output12Ptr = image12.Pixels)
            {
                for (var i = 0; i < pixelCount; ++i)
                {
                    // For example 255 becomes 4080; the four low bits are always zero.
                    output12Ptr[i] = (ushort)(input8Ptr[i] << 4);
                }
            }
        }

        /// <summary>
        /// Layout: the first pixelCount bytes hold the high 8 bits of each pixel, and the next
        /// pixelCount/2 bytes each hold two low nibbles, the high nibble for the even pixel and the
        /// low nibble for the odd one. For example, 0xAB and 0xCD with a middle byte of 0x12 give
        /// 0xAB1 and 0xCD2.
        /// </summary>
        private static unsafe void Convert8844To1212(byte[] pixels8844, Mono16Image image12)
        {
            var pixelCount = image12.PixelCount;
            // The packed length must be exactly 1.5 bytes per pixel.
            if (pixels8844.Length != pixelCount * 3 / 2)
                throw new Exception("Unexpected data length.");
            fixed (byte* sourceBytesPtr8844 = pixels8844)
                fixed (ushort* destinationShortsPtr12 = image12.Pixels)
                {
                    var sourceBytesPtr = sourceBytesPtr8844;
                    var sourceBytesMiddle = sourceBytesPtr + pixelCount;
                    var destinationShortsPtr = destinationShortsPtr12;
                    int i = 0; var j = 0;
                    for (; i < pixelCount; i += 2, ++j)
                    {
                        var middleByte = sourceBytesMiddle[j];
                        destinationShortsPtr[i] = (ushort)((sourceBytesPtr[i] << 4) + ((middleByte >> 4) & 0xF));
                        destinationShortsPtr[i + 1] = (ushort)((sourceBytesPtr[i + 1] << 4) + (middleByte & 0xF));
                    }
                }
        }
    }
}
