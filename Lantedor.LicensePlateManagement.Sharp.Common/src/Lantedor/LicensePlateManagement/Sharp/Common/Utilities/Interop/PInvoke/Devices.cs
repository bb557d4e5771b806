/*
 * Win32 constants for Setup API device queries and for edit controls. DeviceProperty values are
 * property indexes rather than flags, while DeviceInfoFlag bits are ORed to filter a device list.
 * The edit-control enums give EM_ message ids, EC_ margin selectors, EN_ notification codes and
 * ES_ style bits.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    /// <summary>
    /// The indexes skip 0x05 to 0x0B and 0x0D, so only the listed properties have names here;
    /// FRIENDLYNAME is 12 and MONIKER is 14.
    /// </summary>
    public enum DeviceProperty : int
    {
        DEVICEDESC = 0x00000000,

        HARDWAREID = 0x00000001,

        COMPATIBLEIDS = 0x00000002,

        UNUSED0 = 0x00000003,

        SERVICE = 0x00000004,

        FRIENDLYNAME = 0x0000000c,

        MONIKER = 0x0000000E,
    }

    /// <summary>
    /// Device information flags.
    /// </summary>
    [Flags]
    [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
    public enum DeviceInfoFlag : int
    {
        /// <summary>
        /// Gets the CONFIGFLAG from the registry.
        /// </summary>
        DEFAULT = 0x00000001,
        /// <summary>
        /// Return only devices that are currently present in a system.
        /// </summary>
        PRESENT = 0x00000002,
        /// <summary>
        /// Return a list of installed devices for all device setup classes or all device interface classes.
        /// </summary>
        ALLCLASSES = 0x00000004,
        /// <summary>
        /// The DIBuilder list contains only devices that are marked as hidden in the registry. 
        /// </summary>
        PROFILE = 0x00000008,
        /// <summary>
        /// The caller provided a class list that has device interface to device instance mapping, but the caller wants to receive a device instance to device interface mapping.
        /// </summary>
        DEVICEINTERFACE = 0x00000010
    }

    public enum EditControlMsg : int
    {
        EM_GETSEL = 0x00B0,

        EM_SETSEL = 0x00B1,

        EM_GETRECT = 0x00B2,

        EM_SETRECT = 0x00B3,

        EM_SETRECTNP = 0x00B4,

        EM_SCROLL = 0x00B5,

        EM_LINESCROLL = 0x00B6,

        EM_SCROLLCARET = 0x00B7,

        EM_GETMODIFY = 0x00B8,

        EM_SETMODIFY = 0x00B9,

        EM_GETLINECOUNT = 0x00BA,

        EM_LINEINDEX = 0x00BB,

        EM_SETHANDLE = 0x00BC,

        EM_GETHANDLE = 0x00BD,

        EM_GETTHUMB = 0x00BE,

        EM_LINELENGTH = 0x00C1,

        EM_REPLACESEL = 0x00c2,

        EM_GETLINE = 0x00C4,

        EM_LIMITTEXT = 0x00C5,

        EM_CANUNDO = 0x00C6,

        EM_UNDO = 0x00C7,

        EM_FMTLINES = 0x00C8,

        EM_LINEFROMCHAR = 0x00C9,

        EM_SETTABSTOPS = 0x00CB,

        EM_SETPASSWORDCHAR = 0x00CC,

        EM_EMPTYUNDOBUFFER = 0x00CD,

        EM_GETFIRSTVISIBLELINE = 0x00CE,

        EM_SETREADONLY = 0x00CF,

        EM_SETWORDBREAKPROC = 0x00D0,

        EM_GETWORDBREAKPROC = 0x00D1,

        EM_GETPASSWORDCHAR = 0x00D2,

        EM_SETMARGINS = 0x00D3,

        EM_GETMARGINS = 0x00D4,

        /// <summary>
        /// EM_SETLIMITTEXT has the same value as EM_LIMITTEXT, 0xC5, so both names are one message
        /// and Enum.ToString may return either name.
        /// </summary>
        EM_SETLIMITTEXT = 0x00c5,

        EM_GETLIMITTEXT = 0x00D5,

        EM_POSFROMCHAR = 0x00D6,

        EM_CHARFROMPOS = 0x00D7,

        EM_SETIMESTATUS = 0x00D8,

        EM_GETIMESTATUS = 0x00D9,
    }

    public enum EditControlSetMargin : int
    {
        EC_LEFTMARGIN = 0x0001,

        EC_RIGHTMARGIN = 0x0002,

        /// <summary>
        /// EC_USEFONTINFO, 0xffff, contains both margin bits, so it must be tested by equality;
        /// masking it with EC_LEFTMARGIN would also give a nonzero result.
        /// </summary>
        EC_USEFONTINFO = 0xffff
    }


    /// <summary>
    /// Edit notification codes.
    /// </summary>
    public enum EditConrolNotifyMsg : int
    {
        /// <summary>
        /// Edit notifications reach the parent in the high word of a WM_COMMAND wParam, with the
        /// control id in the low word; for example, EN_CHANGE arrives as 0x0300 there.
        /// </summary>
        EN_SETFOCUS = 0x0100,

        EN_KILLFOCUS = 0x0200,

        EN_CHANGE = 0x0300,

        EN_UPDATE = 0x0400,

        EN_ERRSPACE = 0x0500,

        EN_MAXTEXT = 0x0501,

        EN_HSCROLL = 0x0601,

        EN_VSCROLL = 0x0602
    }

    public enum EditControlStyles : int
    {
        /// <summary>
        /// ES_LEFT is 0, so it is the alignment whenever neither ES_CENTER nor ES_RIGHT is set, and
        /// a bit test cannot detect it.
        /// </summary>
        ES_LEFT = 0,

        ES_CENTER = 1,

        ES_RIGHT = 2,

        ES_MULTILINE = 4,

        ES_UPPERCASE = 8,

        ES_LOWERCASE = 16,

        ES_PASSWORD = 32,

        ES_AUTOVSCROLL = 64,

        ES_AUTOHSCROLL = 128,

        ES_NOHIDESEL = 256,

        ES_OEMCONVERT = 1024,

        /// <summary>
        /// Written in hex, ES_READONLY is 2048, continuing the powers of two between ES_OEMCONVERT
        /// 1024 and ES_WANTRETURN 4096.
        /// </summary>
        ES_READONLY = 0x0800,

        ES_WANTRETURN = 4096,

        ES_NUMBER = 8192
    }
}
