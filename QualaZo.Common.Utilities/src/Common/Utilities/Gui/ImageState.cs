using System;

namespace QualaZo.Common.Utilities.Gui
{
    /// <summary>
    /// Visual state of an image control: which of its images is shown.
    /// </summary>
    public enum ImageState
    {
        Normal,
        Over,
        Pressed
    }

    /// <summary>
    /// A control that shows one image per ImageState and tells when its state changes.
    /// </summary>
    public interface IImageStateProvider
    {
        ImageState ImageState { get; }

        event ImageStateChangedHandler ImageStateChanged;
    }

    public delegate void ImageStateChangedHandler(object sender, ImageStateEventArgs e);

    public class ImageStateEventArgs : EventArgs
    {
        public ImageStateEventArgs(ImageState imageState)
        {
            ImageState = imageState;
        }

        public ImageState ImageState { get; private set; }
    }
}
