/*
 * Places MOUSEHOOKSTRUCT first and appends nMouseData, so a pointer to this data also reads
 * correctly as the smaller struct.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public struct MOUSEHOOKSTRUCTEX
    {
        public MOUSEHOOKSTRUCT MOUSEHOOKSTRUCT;
        public int nMouseData;
    }
}
