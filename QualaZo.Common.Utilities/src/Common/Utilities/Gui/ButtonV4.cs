/*
 * Turns an image button into a fixed-style OK or Cancel button. Choosing a ButtonType loads the
 * matching normal and disabled images from the project resources, and choosing None clears both
 * images. The image properties are hidden from the designer and have private setters, so through
 * this type ButtonType is the only public way to change what the button shows.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using QualaZo.Common.Utilities.Properties;

namespace QualaZo.Common.Utilities.Gui
{
    public class ButtonV4 : ImageButton
    {
        /// <summary>
        /// The selected value decides which resource images OnButtonTypeChanged assigns; None is
        /// the default field value and shows no images.
        /// </summary>
        public enum StyleType
        {
            None,
            OK,
            Cancel
        }

        private StyleType _buttonType;

        /// <summary>
        /// Type of button - must assign one of the types
        /// to use this button (Default=None).
        /// </summary>
        [Description("Type of button")]
        [Category("Appearance")]
        public StyleType ButtonType
        {
            get { return _buttonType; }

            set
            {
                // Re-assigning the current type returns early, so the images are not fetched from
                // resources and assigned again.
                if (_buttonType == value)
                {
                    return;
                }

                _buttonType = value;
                // Example: changing from None to Cancel stores Cancel, and the switch then sets
                // NormalImage to ButtonCancelDefault and DisabledImage to ButtonCancelDisabled.
                OnButtonTypeChanged();
            }
        }

        /// <summary>
        /// The private setters go through the base properties, so the button repaints and resizes
        /// when they change.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image NormalImage
        {
            // The getter reads the base class's backing field directly, while the private setter
            // writes through base.NormalImage.
            get { return _normalImage; }
            private set { base.NormalImage = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image OverImage
        {
            get { return _overImage; }
            private set { base.OverImage = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image DisabledImage
        {
            get { return _disabledImage; }
            private set { base.DisabledImage = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image PressedImage
        {
            get { return _pressedImage; }
            private set { base.PressedImage = value; }
        }

        #region Constructor

        public ButtonV4()
        {
        }
        #endregion

        #region Private methods

        private void OnButtonTypeChanged()
        {
            // Only the normal and disabled images are assigned here; the over and pressed images
            // are not touched.
            switch (_buttonType)
            {
                case StyleType.OK:
                    NormalImage = Resources.ButtonOKDefault;
                    DisabledImage = Resources.ButtonOKDisabled;
                    break;
                case StyleType.Cancel:
                    NormalImage = Resources.ButtonCancelDefault;
                    DisabledImage = Resources.ButtonCancelDisabled;
                    break;
                default:
                    // The default branch handles None and also any value outside the enum, such as
                    // a cast integer, by clearing both images.
                    NormalImage = null;
                    DisabledImage = null;
                    break;
            }
        }

        #endregion
    }
}
