/*
 * Draws an image check box whose artwork matches the background it sits on. The constructor loads
 * the Gray3 image set. Before each paint, SelectBackColor walks up the parent chain to the first
 * control whose BackColor is not Transparent, then picks the Gray1, Gray2 or Gray3 set from that
 * color's red component. _lastRed keeps the last red value handled, so repeated paints on an
 * unchanged background skip assigning the six images again. The image properties are hidden from
 * the designer and can be set only inside this class.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;
using QualaZo.Common.Utilities.Properties;

namespace QualaZo.Common.Utilities.Gui
{
    public class CheckBoxV4 : ImageCheckBox
    {
        #region Fields

        /// <summary>
        /// -1 lies outside the 0–255 range of a color's red byte, so the first comparison against a
        /// real background always fails and a set is assigned.
        /// </summary>
        private int _lastRed = -1;

        #endregion

        #region Properties

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image NormalUncheckedImage
        {
            // Each of these properties reads the base backing field directly and writes through
            // the matching base property.
            get { return _normalUncheckedImage; }
            private set
            {
                base.NormalUncheckedImage = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image OverUncheckedImage
        {
            get { return _overUncheckedImage; }
            private set
            {
                base.OverUncheckedImage = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image DisabledUncheckedImage
        {
            get { return _disabledUncheckedImage; }
            private set
            {
                base.DisabledUncheckedImage = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image PressedUncheckedImage
        {
            get { return _pressedUncheckedImage; }
            private set
            {
                base.PressedUncheckedImage = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image NormalCheckedImage
        {
            get { return _normalCheckedImage; }
            private set
            {
                base.NormalCheckedImage = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image OverCheckedImage
        {
            get { return _overCheckedImage; }
            private set
            {
                base.OverCheckedImage = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image DisabledCheckedImage
        {
            get { return _disabledCheckedImage; }
            private set
            {
                base.DisabledCheckedImage = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new Image PressedCheckedImage
        {
            get { return _pressedCheckedImage; }
            private set
            {
                base.PressedCheckedImage = value;
            }
        }

        #endregion

        #region Constructor

        public CheckBoxV4()
        {
            // Starts with the Gray3 set, which is also what SelectBackColor's default branch
            // picks, so the control has images before its first paint; _lastRed stays -1, so that
            // paint still runs the selection.
            NormalCheckedImage = Resources.Check_Gray3_On_Default;
            NormalUncheckedImage = Resources.Check_Gray3_Off_Default;
            DisabledCheckedImage = Resources.Check_Gray3_On_Disabled;
            DisabledUncheckedImage = Resources.Check_Gray3_Off_Disabled;
            PressedCheckedImage = Resources.Check_Gray3_On_Pushed;
            PressedUncheckedImage = Resources.Check_Gray3_Off_Pushed;
        }

        #endregion

        #region Methods

        protected override void OnPaint(PaintEventArgs e)
        {
            // The images are chosen before the base paint runs, so this paint already uses the set
            // that matches the current background.
            SelectBackColor();
            base.OnPaint(e);
        }

        /// <summary>
        /// This method selects the image to depending on the current BackColor of the
        /// first non-transparent parent control.
        /// </summary>
        private void SelectBackColor()
        {
            // Scan controls until you find a non-transparent parent control, which will determine
            // the actual background color
            Control parent = Parent;
            // Each pass moves up one level, and the first ancestor whose BackColor is not
            // Color.Transparent supplies the color.
            while (parent.BackColor == Color.Transparent)
            {
                parent = parent.Parent;

                // No non-transparent parent was found, so the images are left as they are.
                if (parent == null)
                {
                    // Returning here also leaves _lastRed unchanged, so the next paint walks the
                    // parent chain again.
                    return;
                }
            }

            //This code part is mandatory to avoid an unwanted image update. 
            var tmpNewRedColor = parent.BackColor.R;
            // Only the red component is compared, so two backgrounds with the same red but
            // different green or blue count as unchanged. Example: after a parent with red 84
            // selects Gray1, a later paint on that parent stops here.
            if (_lastRed == tmpNewRedColor)
            {
                return;
            }
            _lastRed = tmpNewRedColor;

            // Only red values 84 and 102 select the Gray1 and Gray2 sets. Every other red value,
            // for example 255 on a white background, falls through to Gray3.
            switch (parent.BackColor.R)
            {
                case 84:
                    NormalCheckedImage = Resources.Check_Gray1_On_Default;
                    NormalUncheckedImage = Resources.Check_Gray1_Off_Default;
                    DisabledCheckedImage = Resources.Check_Gray1_On_Disabled;
                    DisabledUncheckedImage = Resources.Check_Gray1_Off_Disabled;
                    PressedCheckedImage = Resources.Check_Gray1_On_Pushed;
                    PressedUncheckedImage = Resources.Check_Gray1_Off_Pushed;
                    break;
                case 102:
                    NormalCheckedImage = Resources.Check_Gray2_On_Default;
                    NormalUncheckedImage = Resources.Check_Gray2_Off_Default;
                    DisabledCheckedImage = Resources.Check_Gray2_On_Disabled;
                    DisabledUncheckedImage = Resources.Check_Gray2_Off_Disabled;
                    PressedCheckedImage = Resources.Check_Gray2_On_Pushed;
                    PressedUncheckedImage = Resources.Check_Gray2_Off_Pushed;
                    break;
                default:
                    // These are the same images the constructor loads.
                    NormalCheckedImage = Resources.Check_Gray3_On_Default;
                    NormalUncheckedImage = Resources.Check_Gray3_Off_Default;
                    DisabledCheckedImage = Resources.Check_Gray3_On_Disabled;
                    DisabledUncheckedImage = Resources.Check_Gray3_Off_Disabled;
                    PressedCheckedImage = Resources.Check_Gray3_On_Pushed;
                    PressedUncheckedImage = Resources.Check_Gray3_Off_Pushed;
                    break;
            }
        }
        #endregion
    }
}
