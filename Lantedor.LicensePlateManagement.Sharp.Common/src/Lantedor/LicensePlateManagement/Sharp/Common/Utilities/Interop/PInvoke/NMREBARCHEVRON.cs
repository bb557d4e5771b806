/*
 * Data for RBN_CHEVRONPUSHED, giving the header, the band index and id, a pointer-sized value, the
 * chevron rectangle and a second pointer-sized value.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public struct NMREBARCHEVRON
    {
        public NMHDR hdr;
        public int uBand;
        public int wID;
        public System.IntPtr lParam;
        public RECT rc;
        public System.IntPtr lParamNM;
    }
}
