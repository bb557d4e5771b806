/*
 * Immutable result of a read with toggled illumination: the image analysis info and whether the
 * image taken with flash was the one used.
 */
namespace QualaZo.LPR.Interface
{
    public class IlluminatorTogglingLprResult
    {
        public ImageInfo ImageInfo { get; }
        public bool IsImageWithFlashUsed { get; }

        public IlluminatorTogglingLprResult(
            ImageInfo imageInfo,
            bool isImageWithFlashUsed
        )
        {
            ImageInfo = imageInfo;
            IsImageWithFlashUsed = isImageWithFlashUsed;
        }
    }
}
