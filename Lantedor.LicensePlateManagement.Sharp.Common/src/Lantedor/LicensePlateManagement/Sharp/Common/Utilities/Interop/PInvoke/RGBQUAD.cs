/*
 * A bitmap color entry stored blue first, the reverse of PALETTEENTRY's red-first order, so the
 * fields must not be reordered.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public struct RGBQUAD
    {
        public byte rgbBlue;
        public byte rgbGreen;
        public byte rgbRed;
        public byte rgbReserved;
    }
}
