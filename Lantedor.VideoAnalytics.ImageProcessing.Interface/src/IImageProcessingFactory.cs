/*
 * Declares a factory contract that creates focus estimators and decodes compressed image streams
 * into images.
 */
namespace Lantedor.VideoAnalytics.ImageProcessing.Interface
{
    using System.IO;
    using QualaZo.Common.Utilities;

    public interface IImageProcessingFactory
    {
        IFocusEstimator CreateFocusEstimator();

        ISimpleImage DecodeCompressedImage(Stream imageStream);
    }
}
