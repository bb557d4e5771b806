using System.Drawing;

namespace QualaZo.Common.Utilities.Properties
{
    /// <summary>
    /// The images of the GUI controls. The artwork is not in the repository: each image is a
    /// blank (transparent) placeholder of the same name.
    /// </summary>
    internal static class Resources
    {
        private static Bitmap Blank()
        {
            return new Bitmap(16, 16);
        }

        internal static Bitmap ButtonOKDefault { get { return Blank(); } }

        internal static Bitmap ButtonOKDisabled { get { return Blank(); } }

        internal static Bitmap ButtonCancelDefault { get { return Blank(); } }

        internal static Bitmap ButtonCancelDisabled { get { return Blank(); } }

        internal static Bitmap Check_Gray1_On_Default { get { return Blank(); } }

        internal static Bitmap Check_Gray1_On_Disabled { get { return Blank(); } }

        internal static Bitmap Check_Gray1_On_Pushed { get { return Blank(); } }

        internal static Bitmap Check_Gray1_Off_Default { get { return Blank(); } }

        internal static Bitmap Check_Gray1_Off_Disabled { get { return Blank(); } }

        internal static Bitmap Check_Gray1_Off_Pushed { get { return Blank(); } }

        internal static Bitmap Check_Gray2_On_Default { get { return Blank(); } }

        internal static Bitmap Check_Gray2_On_Disabled { get { return Blank(); } }

        internal static Bitmap Check_Gray2_On_Pushed { get { return Blank(); } }

        internal static Bitmap Check_Gray2_Off_Default { get { return Blank(); } }

        internal static Bitmap Check_Gray2_Off_Disabled { get { return Blank(); } }

        internal static Bitmap Check_Gray2_Off_Pushed { get { return Blank(); } }

        internal static Bitmap Check_Gray3_On_Default { get { return Blank(); } }

        internal static Bitmap Check_Gray3_On_Disabled { get { return Blank(); } }

        internal static Bitmap Check_Gray3_On_Pushed { get { return Blank(); } }

        internal static Bitmap Check_Gray3_Off_Default { get { return Blank(); } }

        internal static Bitmap Check_Gray3_Off_Disabled { get { return Blank(); } }

        internal static Bitmap Check_Gray3_Off_Pushed { get { return Blank(); } }

        internal static Bitmap QualaZo_Logo { get { return Blank(); } }
    }
}
