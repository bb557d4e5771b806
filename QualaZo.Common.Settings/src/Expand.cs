/*
 * Plus/minus picture toggle that asks its IUiExpanded owner to flip the expanded state, then shows
 * the image that matches the owner's Variable.IsExpanded.
 */
using System.Windows.Forms;
using QualaZo.Common.Settings.Properties;

namespace QualaZo.Common.Settings
{
    internal class Expand : PictureBox
    {
        private IUiExpanded _parent;

        /// <summary>
        /// Leaves the owner-taking constructor as the only way to create one.
        /// </summary>
        private Expand()
        {
        }

        public Expand(IUiExpanded pParent)
        {
            _parent = pParent;

            Image = pParent.Variable.IsExpanded ? Resources.Minus : Resources.Plus;

            // Adds 8 pixels to the image height for spacing around the icon.
            Height = Image.Height + 8;

            Dock = DockStyle.Top;
            MouseClick += HandleToggleExpanded;
        }

        private void HandleToggleExpanded(object sender, MouseEventArgs e)
        {
            if(e.Button != MouseButtons.Left)
                return;

            // Accepts clicks only inside the image's own area; the control is 8 pixels taller and,
            // being Top-docked, usually wider than the image.
            if(e.X >= Image.Size.Width || e.Y >= Image.Size.Height)
                return;

            _parent.ToggleIsExpanded();
            // The image is re-read from the Variable after the toggle, so it follows the state the
            // owner stored.
            Image = _parent.Variable.IsExpanded ? Resources.Minus : Resources.Plus;
        }
    }
}
