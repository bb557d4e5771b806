/*
 * Band style bits, each a single bit, so RBBS_BREAK | RBBS_USECHEVRON gives 0x201.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum RebarStylesEx
    {
        RBBS_BREAK         = 0x00000001,
        RBBS_CHILDEDGE     = 0x00000004,
        RBBS_FIXEDBMP      = 0x00000020,
        RBBS_GRIPPERALWAYS = 0x00000080,
        RBBS_USECHEVRON    = 0x00000200
    }
}
