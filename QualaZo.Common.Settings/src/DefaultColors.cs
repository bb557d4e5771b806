/*
 * Switches one control between the font and colors it had when wrapped and a highlighted look that
 * marks a value differing from its default: bold font, a fixed background color and yellow text.
 * Each value editor creates one instance and calls SetColors with its comparison result after
 * every change.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QualaZo.Common.Settings
{
    internal class DefaultColors
    {
        private Control _control;
        private Font _defaultFont;
        private Font _boldFont;
        private Color _defaultBackColor;
        private Color _defaultForeColor;

        /// <summary>
        /// Shared background color that checkboxes return to, also exposed through BackColor.
        /// </summary>
        private static readonly Color _backColor = Color.FromArgb(102, 102, 102);
        private static readonly Color _nonDefaultBackgroundColor = Color.FromArgb(163, 61, 61);
        private static readonly Color _nonDefaultForegroundColor = Color.Yellow;

        public static Color BackColor
        {
            get { return _backColor; }
        }

        /// <summary>
        /// Captures the control's font and colors once, so restoring returns them to what they were
        /// at construction.
        /// </summary>
        public DefaultColors(Control pControl)
        {
            _control = pControl;
            _defaultFont = _control.Font;
            // Checkboxes restore to the shared BackColor instead of their own starting back color.
            _defaultBackColor = pControl is CheckBox ? _backColor : _control.BackColor;
            _defaultForeColor = _control.ForeColor;
        }

        /// <summary>
        /// true restores the captured look; false applies the highlight.
        /// </summary>
        public void SetColors(bool pEqualsDefaultValue)
        {
            if(pEqualsDefaultValue)
            {
                _control.Font = _defaultFont;
                _control.BackColor = _defaultBackColor;
                _control.ForeColor = _defaultForeColor;
                return;
            }
            // A bold Font is created once on the first non-default call and reused; the originals
            // are kept for restoring.
            if(_boldFont == null)
                _boldFont = new Font(_defaultFont, FontStyle.Bold);
            _control.Font = _boldFont;
            _control.BackColor = _nonDefaultBackgroundColor;
            _control.ForeColor = _nonDefaultForegroundColor;
        }
    }
}
