/*
 * Rebar window style bits from 0x0100 through 0x8000, one bit each, so they combine with OR.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    // See these resources:
    // http://msdn.microsoft.com/en-us/library/windows/desktop/hh298378%28v=vs.85%29.aspx
    public enum RebarStyles
    {
        /// <summary>
        /// For example, RBS_BANDBORDERS | RBS_AUTOSIZE gives 0x2400.
        /// </summary>
        RBS_TOOLTIPS        = (0x0100),
        RBS_VARHEIGHT       = (0x0200),
        RBS_BANDBORDERS     = (0x0400),
        RBS_FIXEDORDER      = (0x0800),
        RBS_REGISTERDROP    = (0x1000),
        RBS_AUTOSIZE        = (0x2000),
        RBS_VERTICALGRIPPER = (0x4000),
        RBS_DBLCLKTOGGLE    = (0x8000),
    }
}
