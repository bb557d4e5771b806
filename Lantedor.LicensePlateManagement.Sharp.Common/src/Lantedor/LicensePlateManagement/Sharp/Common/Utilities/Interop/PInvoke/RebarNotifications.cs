/*
 * Rebar notification codes that count down from RBN_FIRST at -831, and RBN_HEIGHTCHANGE shares
 * that first value.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum RebarNotifications
    {
        RBN_FIRST           = (0 - 831),
        RBN_HEIGHTCHANGE    = RBN_FIRST,
        RBN_GETOBJECT       = (RBN_FIRST - 1),
        RBN_LAYOUTCHANGED   = (RBN_FIRST - 2),
        RBN_AUTOSIZE        = (RBN_FIRST - 3),
        RBN_BEGINDRAG       = (RBN_FIRST - 4),
        RBN_ENDDRAG         = (RBN_FIRST - 5),
        RBN_DELETINGBAND    = (RBN_FIRST - 6),
        RBN_DELETEDBAND     = (RBN_FIRST - 7),
        RBN_CHILDSIZE       = (RBN_FIRST - 8),
        /// <summary>
        /// This is -841, because -840 is skipped, and its data arrives as NMREBARCHEVRON.
        /// </summary>
        RBN_CHEVRONPUSHED   = (RBN_FIRST - 10)
    }
}
