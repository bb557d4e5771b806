/*
 * Header control notification codes that count down from HDN_FIRST at -300, with HDN_LAST at -399
 * closing the range that every code here falls inside.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum NotifyMessageCodes
    {
        HDN_FIRST            = (0 - 300),
        HDN_ITEMCHANGINGA    = (HDN_FIRST - 0),
        /// <summary>
        /// Each wide variant sits 20 below its ANSI form; for example, HDN_ITEMCHANGINGA is -300
        /// and HDN_ITEMCHANGINGW is -320.
        /// </summary>
        HDN_ITEMCHANGINGW    = (HDN_FIRST - 20),
        HDN_ITEMCHANGEDA     = (HDN_FIRST - 1),
        HDN_ITEMCHANGEDW     = (HDN_FIRST - 21),
        HDN_ITEMCLICKA       = (HDN_FIRST - 2),
        HDN_ITEMCLICKW       = (HDN_FIRST - 22),
        HDN_ITEMDBLCLICKA    = (HDN_FIRST - 3),
        HDN_ITEMDBLCLICKW    = (HDN_FIRST - 23),
        HDN_DIVIDERDBLCLICKA = (HDN_FIRST - 5),
        HDN_DIVIDERDBLCLICKW = (HDN_FIRST - 25),
        HDN_BEGINTRACKA      = (HDN_FIRST - 6),
        HDN_BEGINTRACKW      = (HDN_FIRST - 26),
        HDN_ENDTRACKA        = (HDN_FIRST - 7),
        HDN_ENDTRACKW        = (HDN_FIRST - 27),
        HDN_TRACKA           = (HDN_FIRST - 8),
        HDN_TRACKW           = (HDN_FIRST - 28),
        HDN_GETDISPINFOA     = (HDN_FIRST - 9),
        HDN_GETDISPINFOW     = (HDN_FIRST - 29),
        /// <summary>
        /// The codes from here on have only one form and run from -310 to -313.
        /// </summary>
        HDN_BEGINDRAG        = (HDN_FIRST - 10),
        HDN_ENDDRAG          = (HDN_FIRST - 11),
        HDN_FILTERCHANGE     = (HDN_FIRST - 12),
        HDN_FILTERBTNCLICK   = (HDN_FIRST - 13),
        HDN_LAST             = (HDN_FIRST - 99)
    }
}
