/*
 * PM_NOREMOVE is zero, so it simply means PM_REMOVE is left unset, and PM_NOYIELD can be ORed with
 * either.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum PeekMessageFlags
    {
        PM_NOREMOVE = 0x0000,
        PM_REMOVE   = 0x0001,
        PM_NOYIELD  = 0x0002
    }
}
