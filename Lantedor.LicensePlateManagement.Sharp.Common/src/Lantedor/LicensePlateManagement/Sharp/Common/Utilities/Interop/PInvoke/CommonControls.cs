/*
 * Win32 common-control constants for interop: InitCommonControlsEx class flags, CCS_ control style
 * bits and window activation states. The CommonControlInitFlags values are single bits that are
 * ORed together. ICC_WIN95_CLASSES is 255, exactly 1+2+4+8+16+32+64+128, so it covers every class
 * from ICC_LISTVIEW_CLASSES through ICC_ANIMATE_CLASS. CommonControlStyles mixes single bits with
 * combined values: CCS_BOTTOM 0x03 is CCS_TOP plus CCS_NOMOVEY, CCS_LEFT 0x81 is CCS_VERT plus
 * CCS_TOP, CCS_RIGHT 0x83 is CCS_VERT plus CCS_BOTTOM, and CCS_NOMOVEX 0x82 is CCS_VERT plus
 * CCS_NOMOVEY. Because of this overlap, a bitwise AND test against CCS_TOP also matches
 * CCS_BOTTOM, CCS_LEFT and CCS_RIGHT.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    /// <summary>
    /// Common control initialization flags.
    /// </summary>
    public enum CommonControlInitFlags
    {
        /// <summary>
        /// ICC_LISTVIEW_CLASSES 		List-view, header tooltips control classes.
        /// </summary>
        ICC_LISTVIEW_CLASSES = 1,

        /// <summary>
        /// ICC_TREEVIEW_CLASSES 		Tree-view control class.
        /// </summary>
        ICC_TREEVIEW_CLASSES = 2,

        /// <summary>
        /// ICC_BAR_CLASSES 		Tooltips, toolbar, status bar, trackbar, and
        /// </summary>
        ICC_BAR_CLASSES = 4,

        /// <summary>
        /// ICC_TAB_CLASSES 		Tab control class.
        /// </summary>				
        ICC_TAB_CLASSES = 8,

        /// <summary>
        /// ICC_UPDOWN_CLASS 		Up-down control class.
        /// </summary>
        ICC_UPDOWN_CLASS = 16,

        /// <summary>
        /// ICC_PROGRESS_CLASS		Progress control class.
        /// </summary>
        ICC_PROGRESS_CLASS = 32,

        /// <summary>
        /// ICC_HOTKEY_CLASS 		Hot key control class.
        /// </summary>
        ICC_HOTKEY_CLASS = 64,

        /// <summary>
        /// ICC_ANIMATE_CLASS 		Animate control class.
        /// </summary>
        ICC_ANIMATE_CLASS = 128,

        /// <summary>
        /// ICC_WIN95_CLASSES		Wraps flags 1 through 128.
        /// </summary>
        ICC_WIN95_CLASSES = 255,

        /// <summary>
        /// ICC_DATE_CLASSES 		Month picker, date picker, time picker, and updown control classes.
        /// </summary>
        ICC_DATE_CLASSES = 256,

        /// <summary>
        /// ICC_USEREX_CLASSES 		Comboboxex class.
        /// </summary>
        ICC_USEREX_CLASSES = 512,

        /// <summary>
        /// ICC_COOL_CLASSES 		Rebar control class.
        /// </summary>
        ICC_COOL_CLASSES = 1024,

        /// <summary>
        /// ICC_INTERNET_CLASSES	IP address edit control class.			Windows XP and Windows 2000			Internet Explorer 5 and later:
        /// </summary>
        ICC_INTERNET_CLASSES = 2048,

        /// <summary>
        /// ICC_PAGESCROLLER_CLASS 	Page scroller control class.				Windows XP and Windows 2000			Internet Explorer 5 and later					
        /// </summary>
        ICC_PAGESCROLLER_CLASS = 4096,

        /// <summary>
        /// ICC_NATIVEFNTCTL_CLASS 	Native Font control class.				Windows XP and Windows 2000
        /// </summary>
        ICC_NATIVEFNTCTL_CLASS = 8192,
    }

    /// <summary>
    /// Common control styles.
    /// </summary>
    public enum CommonControlStyles : int
    {
        /// <summary>
        /// Window style flags.CCS_TOP 				Positions a control at the top of the parent window's client area and sets the width of the control to the width of the parent window.
        /// </summary>
        CCS_TOP = 0x01,

        /// <summary>
        /// Window style flags.CCS_NOMOVEY 				Prevents a control from moving in response to the WM_SIZE message. The width of the control is set based on the width specified in the WM_SIZE message, but the height and y-coordinate of the upper-left corner of the control are unchanged. 
        /// </summary>
        CCS_NOMOVEY = 0x02,

        /// <summary>
        ///  Window style flags.CCS_BOTTOM 			Positions a control at the bottom of the parent window's client area and sets the width of the control to the width of the parent window.
        /// </summary>
        CCS_BOTTOM = 0x03,

        /// <summary>
        /// Window style flags.CCS_NORESIZE				Prevents a control from using the default width and height when setting its initial size or a new size. Instead, the control uses the width and height specified in the request for creation or sizing.
        /// </summary>
        CCS_NORESIZE = 0x04,

        /// <summary>
        /// CCS_NOPARENTALIGN 	Prevents a control from automatically moving to the top or bottom of the parent window. Instead, the control keeps its position within the parent window despite changes to the size of the parent.
        /// </summary>
        CCS_NOPARENTALIGN = 0x08,

        /// <summary>
        /// CCS_ADJUSTABLE 		indicates that a control can be reconfigured by the user.
        /// </summary>
        CCS_ADJUSTABLE = 0x20,

        /// <summary>
        /// CCS_NODIVIDER 		Prevents a two-pixel highlight from being drawn at the top of the control.
        /// </summary>
        CCS_NODIVIDER = 0x40,

        /// <summary>
        ///  CCS_VERT 		Causes the control to be vertically-oriented. By default, a control is horizontally-oriented.
        /// </summary>
        CCS_VERT = 0x80,

        /// <summary>
        /// CCS_LEFT 			Positions a vertically-oriented control at the left of the parent window's client area and sets the height of the control to the height of the parent window. (Combination of CCS_LEFT + CCS_VERT.)
        /// </summary>
        CCS_LEFT = 0x81,

        /// <summary>
        /// CCS_RIGHT 			Positions a vertically-oriented control at the right of the top client area of the parent window and sets the height of the control to the height of the parent window. (Combination of CCS_RIGHT + CCS_VERT.)
        /// </summary>
        CCS_RIGHT = 0x83,

        /// <summary>
        /// CCS_NOMOVEX 		Prevents a control from moving in response to the WM_SIZE message. The height of the control is set based on the height specified in the WM_SIZE message, but the width and x-coordinate of the upper-left corner of the control are unchanged. (Combination of CCS_VERT + CCS_NOMOVEY.)
        /// </summary>
        CCS_NOMOVEX = 0x82,
    }


    /// <summary>
    /// Values carried in the low word of a WM_ACTIVATE message's wParam, telling how a window's
    /// activation changed. They are exclusive states rather than flags, so compare them for
    /// equality instead of masking, and read only the low word, because the high word carries a
    /// separate minimized indicator.
    /// </summary>
    public enum ActivateState : int
    {
        /// <summary>
        /// WA_INACTIVE, 0, goes to the window losing activation; in that case the message's lParam
        /// identifies the window being activated, which may be null.
        /// </summary>
        WA_INACTIVE = 0,
        /// <summary>
        /// WA_ACTIVE, 1, marks activation by any means other than a mouse click, such as keyboard
        /// selection or a call that activates the window.
        /// </summary>
        WA_ACTIVE = 1,
        /// <summary>
        /// WA_CLICKACTIVE, 2, marks activation caused by a mouse click; code that only tests for a
        /// nonzero value treats it the same as WA_ACTIVE.
        /// </summary>
        WA_CLICKACTIVE = 2
    }
}
