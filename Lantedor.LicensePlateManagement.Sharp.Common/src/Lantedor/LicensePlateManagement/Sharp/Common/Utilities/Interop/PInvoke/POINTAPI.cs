/*
 * A point stored as two 32-bit integers, eight bytes with x before y.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public struct POINTAPI
    {
        public int x;
        public int y;
    }
}
