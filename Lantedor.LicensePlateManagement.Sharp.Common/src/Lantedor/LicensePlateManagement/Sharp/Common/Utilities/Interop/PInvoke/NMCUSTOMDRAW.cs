/*
 * Custom-draw notification data that begins with NMHDR. NMLVCUSTOMDRAW and NMTVCUSTOMDRAW embed it
 * first, so list and tree handlers read the same leading fields.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public struct NMCUSTOMDRAW
    {
        public NMHDR hdr;
        public int   dwDrawStage;
        public System.IntPtr hdc;
        public RECT  rc;
        public int   dwItemSpec;
        public int   uItemState;
        public int   lItemlParam;
    }
}
