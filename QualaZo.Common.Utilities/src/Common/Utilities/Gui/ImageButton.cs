using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace QualaZo.Common.Utilities.Gui
{
    /// <summary>
    /// A button drawn from images, one per state (normal, mouse over, pressed) plus one when
    /// disabled, on the pattern of ImageCheckBox and ImageRadioButton without the checked images.
    /// </summary>
    public class ImageButton : Button, IImageStateProvider
    {
        [CLSCompliant(false)]
        protected ImageState _imageState;
        [CLSCompliant(false)]
        protected Image _normalImage;
        [CLSCompliant(false)]
        protected Image _overImage;
        [CLSCompliant(false)]
        protected Image _disabledImage;
        [CLSCompliant(false)]
        protected Image _pressedImage;

        public ImageButton()
        {
            FlatStyle = FlatStyle.Flat;
            SetStyle(ControlStyles.UserPaint, true);
        }

        [Description("Notifies subscribers that a state change in the button has occurred")]
        [Category("Echo")]
        public event ImageStateChangedHandler ImageStateChanged;

        /// <summary>
        /// Current visual state; a state without an image is ignored, as in ImageRadioButton.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ImageState ImageState
        {
            get { return _imageState; }
            protected set
            {
                if (value == _imageState || ImageOf(value) == null)
                {
                    return;
                }
                _imageState = value;
                Invalidate();
                if (ImageStateChanged != null)
                {
                    ImageStateChanged(this, new ImageStateEventArgs(_imageState));
                }
            }
        }

        [Category("Appearance")]
        [DefaultValue(null)]
        [Description("Image displayed when the button is enabled and the mouse is not over or pressing the button.")]
        public Image NormalImage
        {
            get { return _normalImage; }
            set
            {
                _normalImage = value;
                if (_normalImage != null)
                {
                    Size = _normalImage.Size;
                }
                Invalidate();
            }
        }

        [Category("Appearance")]
        [DefaultValue(null)]
        [Description("Image displayed when the user places the mouse over the button.")]
        public Image OverImage
        {
            get { return _overImage; }
            set { _overImage = value; Invalidate(); }
        }

        [Category("Appearance")]
        [DefaultValue(null)]
        [Description("Image displayed when the button is disabled.")]
        public Image DisabledImage
        {
            get { return _disabledImage; }
            set { _disabledImage = value; Invalidate(); }
        }

        [Category("Appearance")]
        [DefaultValue(null)]
        [Description("Image displayed when the user clicks the button.")]
        public Image PressedImage
        {
            get { return _pressedImage; }
            set { _pressedImage = value; Invalidate(); }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            if (Enabled)
            {
                ImageState = ImageState.Over;
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (Enabled)
            {
                ImageState = ImageState.Normal;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (Enabled)
            {
                ImageState = ImageState.Pressed;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (Enabled)
            {
                ImageState = ImageState.Normal;
            }
        }

        /// <summary>
        /// The disabled image takes priority; with no image for the state the control is gray.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var image = !Enabled && _disabledImage != null ? _disabledImage : ImageOf(_imageState);
            if (image != null)
            {
                e.Graphics.DrawImage(image, 0, 0, Size.Width, Size.Height);
            }
            else
            {
                e.Graphics.Clear(Color.Gray);
            }
        }

        private Image ImageOf(ImageState state)
        {
            switch (state)
            {
                case ImageState.Normal:
                    return _normalImage;
                case ImageState.Over:
                    return _overImage;
                case ImageState.Pressed:
                    return _pressedImage;
                default:
                    return null;
            }
        }
    }
}
