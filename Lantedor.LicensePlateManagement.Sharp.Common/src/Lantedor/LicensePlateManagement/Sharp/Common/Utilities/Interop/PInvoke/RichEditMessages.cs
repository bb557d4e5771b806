/*
 * Rich edit message codes, each set explicitly, so none is derived from its neighbor.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public enum RichEditMessages
    {
        /// <summary>
        /// The values from 1074 through 1103 run one apart in declaration order, so a new member
        /// needs its own explicit number.
        /// </summary>
        EM_CANPASTE = 1074,
        EM_DISPLAYBAND = 1075,
        EM_EXGETSEL = 1076,
        EM_EXLIMITTEXT = 1077,
        EM_EXLINEFROMCHAR = 1078,
        EM_EXSETSEL = 1079,
        EM_FINDTEXT = 1080,
        EM_FORMATRANGE = 1081,
        EM_GETCHARFORMAT = 1082,
        EM_GETEVENTMASK = 1083,
        EM_GETOLEINTERFACE = 1084,
        EM_GETPARAFORMAT = 1085,
        EM_GETSELTEXT = 1086,
        EM_HIDESELECTION = 1087,
        EM_PASTESPECIAL = 1088,
        EM_REQUESTRESIZE = 1089,
        EM_SELECTIONTYPE = 1090,
        EM_SETBKGNDCOLOR = 1091,
        EM_SETCHARFORMAT = 1092,
        EM_SETEVENTMASK = 1093,
        EM_SETOLECALLBACK = 1094,
        EM_SETPARAFORMAT = 1095,
        EM_SETTARGETDEVICE = 1096,
        EM_STREAMIN = 1097,
        EM_STREAMOUT = 1098,
        EM_GETTEXTRANGE = 1099,
        EM_FINDWORDBREAK = 1100,
        EM_SETOPTIONS = 1101,
        EM_GETOPTIONS = 1102,
        EM_FINDTEXTEX = 1103,
        /// <summary>
        /// The typography option messages jump to 1226 and 1227, well past the run above.
        /// </summary>
        EM_SETTYPOGRAPHYOPTIONS = 1226,
        EM_GETTYPOGRAPHYOPTIONS = 1227
    }
}
