/*
 * Paragraph alignment values 1 to 4. PFA_JUSTIFY and PFA_FULL_INTERWORD are both 4, so they
 * compare equal and either name may appear when 4 is printed.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum RichEditAlignment
    {
        PFA_LEFT         = 1,
        PFA_RIGHT        = 2,
        PFA_CENTER       = 3,
        PFA_JUSTIFY      = 4,
        PFA_FULL_INTERWORD = 4
    }
}
