/*
 * Managed mirrors of Win32 structures and constants for platform invoke, with no methods of their
 * own. The sequential-layout structs must keep their field order, because native code reads them
 * by position. The typed enums cover app-bar messages and edges, window activation, shutdown, edit
 * and combo box messages, edit and common-control styles, device setup queries, common-control
 * initialisation, background mode, alpha blending, window traversal and stock cursors. Callers
 * combine these values and fill these structs before handing them to native calls.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Lantedor.Interop.PInvoke
{
    #region Enums and structures

    // Internal types for Win32 APIs.

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
    public struct DLLVERSIONINFO {
        /// <summary>
        /// Set this to the marshaled size of the struct, for example
        /// Marshal.SizeOf(typeof(DLLVERSIONINFO)), before passing it to native code, which uses the
        /// size to recognise the structure it received.
        /// </summary>
        public Int32 cbSize;
        public Int32 dwMajorVersion; 
        public Int32 dwMinorVersion;
        public Int32 dwBuildNumber;
        public Int32 dwPlatformID; 
    }

    /// <summary>
    /// Sequential layout keeps the four ints in left, top, right, bottom order, as the native RECT
    /// has them. Width is right minus left: left 10 and right 110 give 100.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct BITMAP {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public short bmPlanes;
        public short bmBitsPixel;
        public IntPtr bmBits;
    }

    /// <summary>
    /// The nested RECT is embedded by value, so the fields must stay in the declared order for the
    /// native side to read rc at the right offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct APPBARDATA {
        /// <summary>
        /// Fill this with the marshaled size of the struct before each call so native code can
        /// check the buffer it was given.
        /// </summary>
        public UInt32 cbSize;
        public IntPtr hWnd;
        public UInt32 uCallbackMessage;
        /// <summary>
        /// Typed as ABE so that only Left, Top, Right or Bottom (0 to 3) are meant to be stored
        /// here.
        /// </summary>
        public ABE uEdge;
        public RECT rc;
        public Int32 lParam;
    }

    /// <summary>
    /// The fields follow the native creation parameters in native order, including cy before cx and
    /// y before x. Reordering them would shift every later field when the struct is marshaled from
    /// a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct CREATESTRUCT {
        IntPtr lpCreateParams;
        IntPtr hInstance;
        IntPtr hMenu;
        IntPtr hwndParent;
        int cy;
        int cx;
        int y;
        int x;
        int style;
        /// <summary>
        /// With CharSet.Auto these string fields marshal as Unicode on NT-based Windows.
        /// </summary>
        string lpszName;
        string lpszClass;
        UInt32 dwExStyle;
    }

    #endregion

    #region Constants

    // Constants used for Win32 APIs.
    public enum ABM : uint {
        /// <summary>
        /// These are the message codes for the shell app-bar call. They run consecutively from New
        /// (0) to SetState (0x0a, that is 10).
        /// </summary>
        New             = 0x00000000,
        Remove          = 0x00000001,
        QueryPos        = 0x00000002,
        SetPos          = 0x00000003,
        GetState        = 0x00000004,
        GetTaskbarPos   = 0x00000005,
        Activate        = 0x00000006,
        GetAutoHideBar  = 0x00000007,
        SetAutoHideBar  = 0x00000008,
        WindowPosChanged= 0x00000009,
        SetState        = 0x0000000a
    }

    /// <summary>
    /// The screen edge an app bar docks to, stored in APPBARDATA.uEdge.
    /// </summary>
    public enum ABE : uint {
        Left   = 0,
        Top    = 1,
        Right  = 2,
        Bottom = 3
    }

    /// <summary>
    /// Activation states carried in the low word of wParam of WM_ACTIVATE. WA_CLICKACTIVE (2) means
    /// the window was activated by a mouse click.
    /// </summary>
    public enum ActivateState : int
    {
        WA_INACTIVE     = 0,
        WA_ACTIVE       = 1,
        WA_CLICKACTIVE  = 2
    }

    /// <summary>
    /// EWX_LOGOFF is 0, so it is what remains when no action bit is set, and a bit mask cannot
    /// detect it. EWX_FORCE (4) or EWX_FORCEIFHUNG (0x10) is ORed onto an action, for example
    /// EWX_REBOOT | EWX_FORCE = 6.
    /// </summary>
    public enum ExitWindowsExFlags : int {
        EWX_LOGOFF = 0x00000000,
        EWX_SHUTDOWN = 0x00000001,
        EWX_REBOOT = 0x00000002,
        EWX_FORCE = 0x00000004,
        EWX_POWEROFF = 0x00000008,
        EWX_FORCEIFHUNG = 0x00000010,
    }

    /// <summary>
    /// Edit control messages, sent with SendMessage to the handle of an edit window.
    /// </summary>
    public enum EditControlMsg : int {
        EM_GETSEL               = 0x00B0,
        EM_SETSEL               = 0x00B1,
        EM_GETRECT              = 0x00B2,
        EM_SETRECT              = 0x00B3,
        EM_SETRECTNP            = 0x00B4,
        EM_SCROLL               = 0x00B5,
        EM_LINESCROLL           = 0x00B6,
        EM_SCROLLCARET          = 0x00B7,
        EM_GETMODIFY            = 0x00B8,
        EM_SETMODIFY            = 0x00B9,
        EM_GETLINECOUNT         = 0x00BA,
        EM_LINEINDEX            = 0x00BB,
        EM_SETHANDLE            = 0x00BC,
        EM_GETHANDLE            = 0x00BD,
        EM_GETTHUMB             = 0x00BE,
        EM_LINELENGTH           = 0x00C1,
        EM_REPLACESEL           = 0x00C2,
        EM_GETLINE              = 0x00C4,
        EM_LIMITTEXT            = 0x00C5,
        EM_CANUNDO              = 0x00C6,
        EM_UNDO                 = 0x00C7,
        EM_FMTLINES             = 0x00C8,
        EM_LINEFROMCHAR         = 0x00C9,
        EM_SETTABSTOPS          = 0x00CB,
        EM_SETPASSWORDCHAR      = 0x00CC,
        EM_EMPTYUNDOBUFFER      = 0x00CD,
        EM_GETFIRSTVISIBLELINE  = 0x00CE,
        EM_SETREADONLY          = 0x00CF,
        EM_SETWORDBREAKPROC     = 0x00D0,
        EM_GETWORDBREAKPROC     = 0x00D1,
        EM_GETPASSWORDCHAR      = 0x00D2,
        EM_SETMARGINS           = 0x00D3,
        EM_GETMARGINS           = 0x00D4,
        /// <summary>
        /// Shares 0x00C5 with EM_LIMITTEXT, so the two names are one value. A switch on this enum
        /// cannot list both, and ToString of 0x00C5 yields only one of the names.
        /// </summary>
        EM_SETLIMITTEXT         = EM_LIMITTEXT, /* ;win40 Name change */
        EM_GETLIMITTEXT         = 0x00D5,
        EM_POSFROMCHAR          = 0x00D6,
        EM_CHARFROMPOS          = 0x00D7,
        EM_SETIMESTATUS         = 0x00D8,
        EM_GETIMESTATUS         = 0x00D9,
    }

    /// <summary>
    /// Bit flags for device-information set queries, combined with |. For example, PRESENT |
    /// ALLCLASSES = 6.
    /// </summary>
    [Flags]
    public enum DeviceInfoFlag : int
    {
        DEFAULT = 0x00000001,  // only valid with DIIT_CLASS
        PRESENT = 0x00000002,
        ALLCLASSES = 0x00000004,
        PROFILE = 0x00000008,
        DEVICEINTERFACE = 0x00000010, // only valid with DIIT_ALL
    }

    /// <summary>
    /// Property codes for device registry property reads. The values are sparse, jumping from
    /// SERVICE (4) to FRIENDLYNAME (0x0C) and MONIKER (0x0E), so they cannot be used as array
    /// indexes.
    /// </summary>
    public enum DeviceProperty : int
    {
        DEVICEDESC = 0x00000000, // DeviceDesc (R/W)
        HARDWAREID = 0x00000001, // HardwareID (R/W)
        COMPATIBLEIDS = 0x00000002, // CompatibleIDs (R/W)
        UNUSED0 = 0x00000003, // unused
        SERVICE = 0x00000004, // Service (R/W)
        FRIENDLYNAME = 0x0000000C,
        MONIKER = 0x0000000E,
    };

    /// <summary>
    /// Bit flags that combine with |, for example GENERATE_ID | INHERIT_CLASSDRVS = 3.
    /// </summary>
    [Flags]
    public enum CreationFlag : int 
    {
        GENERATE_ID = 0x00000001,
        INHERIT_CLASSDRVS = 0x00000002,
    }

    /// <summary>
    /// Margin selectors for EM_SETMARGINS. EC_LEFTMARGIN | EC_RIGHTMARGIN = 3 sets both margins,
    /// while EC_USEFONTINFO (0xffff) asks for margins derived from the control's font.
    /// </summary>
    public enum EditControlSetMargin : int {
        EC_LEFTMARGIN           = 0x0001,
        EC_RIGHTMARGIN          = 0x0002,
        EC_USEFONTINFO          = 0xffff,
    }

    /// <summary>
    /// Edit styles are ORed into the window style. ES_LEFT is 0, so left alignment is what remains
    /// when neither ES_CENTER (1) nor ES_RIGHT (2) is set.
    /// </summary>
    public enum EditControlStyles : int {
        ES_LEFT        = 0x0000,
        ES_CENTER      = 0x0001,
        ES_RIGHT       = 0x0002,
        ES_MULTILINE   = 0x0004,
        ES_UPPERCASE   = 0x0008,
        ES_LOWERCASE   = 0x0010,
        ES_PASSWORD    = 0x0020,
        ES_AUTOVSCROLL = 0x0040,
        ES_AUTOHSCROLL = 0x0080,
        ES_NOHIDESEL   = 0x0100,
        ES_OEMCONVERT  = 0x0400,
        ES_READONLY    = 0x0800,
        ES_WANTRETURN  = 0x1000,
        ES_NUMBER      = 0x2000,
    }

    /// <summary>
    /// Notification codes an edit control sends to its parent in the high word of wParam of
    /// WM_COMMAND.
    /// </summary>
    public enum EditConrolNotifyMsg : int {
        EN_SETFOCUS     = 0x0100,
        EN_KILLFOCUS    = 0x0200,
        EN_CHANGE       = 0x0300,
        EN_UPDATE       = 0x0400,
        EN_ERRSPACE     = 0x0500,
        EN_MAXTEXT      = 0x0501,
        EN_HSCROLL      = 0x0601,
        EN_VSCROLL      = 0x0602,
    }

    /// <summary>
    /// Flags for initialising common control classes. ICC_WIN95_CLASSES (0xFF) is the OR of the
    /// eight single-bit flags from 0x01 through 0x80.
    /// </summary>
    public enum CommonControlInitFlags : int
    {
        ICC_LISTVIEW_CLASSES = 0x00000001, // listview, header
        ICC_TREEVIEW_CLASSES = 0x00000002, // treeview, tooltips
        ICC_BAR_CLASSES = 0x00000004, // toolbar, statusbar, trackbar, tooltips
        ICC_TAB_CLASSES = 0x00000008, // tab, tooltips
        ICC_UPDOWN_CLASS = 0x00000010, // updown
        ICC_PROGRESS_CLASS = 0x00000020, // progress
        ICC_HOTKEY_CLASS = 0x00000040, // hotkey
        ICC_ANIMATE_CLASS = 0x00000080, // animate
        ICC_WIN95_CLASSES = 0x000000FF,
        ICC_DATE_CLASSES = 0x00000100, // month picker, date picker, time picker, updown
        ICC_USEREX_CLASSES = 0x00000200, // comboex
        ICC_COOL_CLASSES = 0x00000400, // rebar (coolbar) control
        ICC_INTERNET_CLASSES = 0x00000800,
        ICC_PAGESCROLLER_CLASS = 0x00001000,   // page scroller
        ICC_NATIVEFNTCTL_CLASS = 0x00002000    // native font control
    }

    /// <summary>
    /// Not all of these styles are single bits. CCS_BOTTOM (3) contains CCS_TOP (1), so testing
    /// (style &amp; CCS_TOP) != 0 also matches bottom. CCS_LEFT = 0x81, CCS_RIGHT = 0x83 and
    /// CCS_NOMOVEX = 0x82 add CCS_VERT (0x80) to the horizontal forms. To tell them apart, compare
    /// the masked bits for equality.
    /// </summary>
    public enum CommonControlStyles : int {
        CCS_TOP           = 0x00000001,
        CCS_NOMOVEY       = 0x00000002,
        CCS_BOTTOM        = 0x00000003,
        CCS_NORESIZE      = 0x00000004,
        CCS_NOPARENTALIGN = 0x00000008,
        CCS_ADJUSTABLE    = 0x00000020,
        CCS_NODIVIDER     = 0x00000040,
        CCS_VERT          = 0x00000080,
        CCS_LEFT          = (CCS_VERT | CCS_TOP),
        CCS_RIGHT         = (CCS_VERT | CCS_BOTTOM),
        CCS_NOMOVEX       = (CCS_VERT | CCS_NOMOVEY),
    }

    /// <summary>
    /// Values for a device context's background mode. TRANSPARENT (1) leaves the existing
    /// background untouched behind text and hatched brushes.
    /// </summary>
    public enum BackgroundMode : int {
        TRANSPARENT = 1,
        OPAQUE = 2,
    }

    // Flags for UpdateLayeredWindow
    public enum AlphaFlags : byte {
        /// <summary>
        /// Byte-sized to match the BYTE fields of a blend function: AC_SRC_OVER is the blend
        /// operation and AC_SRC_ALPHA marks a source bitmap with per-pixel alpha.
        /// </summary>
        AC_SRC_OVER = 0x00,
        AC_SRC_ALPHA = 0x01,
    }

    public enum ComboBoxMessages : int
    {
        /// <summary>
        /// Returns nonzero while the combo box's list is dropped down.
        /// </summary>
        CB_GETDROPPEDSTATE = 0x0157
    }

    /// <summary>
    /// Relationship codes for GetWindow. GW_HWNDNEXT and GW_HWNDPREV step through sibling windows
    /// in Z order, and GW_CHILD returns the child at the top of the Z order.
    /// </summary>
    public enum GetWindowCmd : uint {
        GW_HWNDFIRST   = 0,
        GW_HWNDLAST    = 1,
        GW_HWNDNEXT    = 2,
        GW_HWNDPREV    = 3,
        GW_OWNER       = 4,
        GW_CHILD       = 5,
        GW_ENABLEDPOPUP = 6
    }

    /// <summary>
    /// Passed as the gaFlags argument of GetAncestor. Values start at 1, so 0 is not a member.
    /// </summary>
    public enum GetAncestorFlags : int
    {
        /// <summary>
        /// Retrieves the parent window. This does not include the owner, as it does with the GetParent function.
        /// </summary>
        GetParent       = 1,

        /// <summary>
        /// Retrieves the root window by walking the chain of parent windows.
        /// </summary>
        GetRoot         = 2,

        /// <summary>
        /// Retrieves the owned root window by walking the chain of parent and owner windows returned by GetParent.
        /// </summary>
        GetRootOwner    = 3
        
    };

    /// <summary>
    /// Stock cursor identifiers passed to LoadCursor with a null instance handle. They are numeric
    /// resource ids rather than strings, which is why the enum is uint.
    /// </summary>
    public enum CursorType : uint
    {
        IDC_ARROW = 32512u,
        IDC_IBEAM = 32513u,
        IDC_WAIT = 32514u,
        IDC_CROSS = 32515u,
        IDC_UPARROW = 32516u,
        IDC_SIZE = 32640u,
        IDC_ICON = 32641u,
        IDC_SIZENWSE = 32642u,
        IDC_SIZENESW = 32643u,
        IDC_SIZEWE = 32644u,
        IDC_SIZENS = 32645u,
        IDC_SIZEALL = 32646u,
        IDC_NO = 32648u,
        IDC_HAND = 32649u,
        IDC_APPSTARTING = 32650u,
        IDC_HELP = 32651u
    }

    #endregion
}
