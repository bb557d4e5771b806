/*
 * Shows the logo image from the project resources in a picture box sized to fit it. The image and
 * background properties are hidden from the designer and have private setters, so through this
 * type only the constructor sets them.
 */
using System.ComponentModel;
using System.Windows.Forms;
using QualaZo.Common.Utilities.Properties;

namespace QualaZo.Common.Utilities.Gui
{
    public class PictureBoxLogo : PictureBox
    {
        #region Private properties

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new System.Drawing.Image Image
        {
            // The getter and private setter both pass straight through to the base PictureBox
            // property.
            get { return base.Image; }
            private set { base.Image = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new System.Drawing.Image ErrorImage
        {
            get { return base.ErrorImage; }
            private set { base.ErrorImage = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new System.Drawing.Image InitialImage
        {
            get { return base.InitialImage; }
            private set { base.InitialImage = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new System.Drawing.Image BackgroundImage
        {
            get { return base.BackgroundImage; }
            private set { base.BackgroundImage = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new ImageLayout BackgroundImageLayout
        {
            get { return base.BackgroundImageLayout; }
            private set { base.BackgroundImageLayout = value; }
        }

        #endregion

        #region Constructor

        public PictureBoxLogo()
        {
            // The image must be assigned first because the next two lines read its size. For
            // example, a 200×50 logo produces a 200×50 box.
            Image = Resources.QualaZo_Logo;
            Width = Image.Width;
            Height = Image.Height;
            // ImageLayout.None draws any background image at its original size from the top-left
            // corner, with no tiling or stretching.
            BackgroundImageLayout = ImageLayout.None;
        }

        #endregion
    }
}
