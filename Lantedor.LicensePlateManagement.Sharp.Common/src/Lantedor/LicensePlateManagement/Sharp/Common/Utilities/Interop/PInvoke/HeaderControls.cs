/*
 * Win32 interop values for header controls and list views: the HD_HITTESTINFO struct and its
 * result flags, HDM_ message ids, HDN_ notification codes, HDF_ format bits, HDI_ item mask bits,
 * and LVS_EX_, LVIF_ and LVIS_ list view values. A hit test fills HD_HITTESTINFO with a point and
 * gets back flags and an item index. Item messages use HDI_ masks to say which item fields are
 * valid, with HDF_ values in the format field. Message and notification ids come from base values
 * plus or minus fixed offsets, so a wrong offset yields a different message.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    /// <summary>
    /// Sequential layout matches the native hit-test structure field by field: a POINT, then a uint
    /// of HHT_ flags, then an int item index. With HDM_HITTEST, pt is the input and the other two
    /// fields are outputs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HD_HITTESTINFO
    {
        /// <summary>
        /// The test point, in client coordinates.
        /// </summary>
        public POINT pt;

        /// <summary>
        ///Receives information about the results of the test. This member can be one or more of the following values.
        /// </summary>
        public uint flags;

        /// <summary>
        /// Receives the index of the item at the specified position, if any; otherwise, it receives -1.
        /// </summary>
        public int iItem;
    }

    /// <summary>
    /// A single hit test can return several bits at once, such as HHT_ABOVE together with
    /// HHT_TOLEFT, so test each bit with a bitwise AND rather than by equality.
    /// </summary>
    public enum HeaderControlHitTestFlags : uint
    {
        /// <summary>
        /// The position is over a spot within the header control that is not a header item, divider, divider open area, or overflow button. 
        /// </summary>
        HHT_NOWHERE = 0x00000001,

        /// <summary>
        /// The position is over a header item.
        /// </summary>
        HHT_ONHEADER = 0x00000002,

        /// <summary>
        /// The position is over a divider.
        /// </summary>
        HHT_ONDIVIDER = 0x00000004,

        /// <summary>
        /// The position is over open space on a divider.
        /// </summary>
        HHT_ONDIVOPEN = 0x00000008,

        /// <summary>
        /// The position is above the control's client area.
        /// </summary>
        HHT_ABOVE = 0x00000100,

        /// <summary>
        /// The position is below the control's client area.
        /// </summary>
        HHT_BELOW = 0x00000200,

        /// <summary>
        /// The position is to the right of the last item.
        /// </summary>
        HHT_TORIGHT = 0x00000400,

        /// <summary>
        /// The position is to the left of the last item.
        /// </summary>
        HHT_TOLEFT = 0x00000800
    }

    public enum HeaderControlMessages : int
    {
        /// <summary>
        /// Header messages are numbered from HDM_FIRST, 0x1200, and each member adds its offset;
        /// for example, HDM_GETITEMRECT is 0x1200 + 7 = 0x1207.
        /// </summary>
        HDM_FIRST = 0x1200,

        HDM_GETITEMRECT = HDM_FIRST + 7,

        /// <summary>
        /// HDM_HITTEST, 0x1206, takes an HD_HITTESTINFO with pt set and returns the hit item's
        /// index, or -1 when no item is hit.
        /// </summary>
        HDM_HITTEST = HDM_FIRST + 6,

        HDM_SETIMAGELIST = HDM_FIRST + 8,

        /// <summary>
        /// HDM_GETITEMW, 0x120B, is the wide-character form, so any text buffer in the item
        /// structure is read as UTF-16.
        /// </summary>
        HDM_GETITEMW = HDM_FIRST + 11,

        /// <summary>
        /// At offset 12, 0x120C, this is the wide-character set message that pairs with
        /// HDM_GETITEMW, so item text passed with it is also UTF-16.
        /// </summary>
        HDM_SETITEM = HDM_FIRST + 12,

        HDM_ORDERTOINDEX = HDM_FIRST + 15
    }

    public enum HeaderControlNotifications : int
    {
        /// <summary>
        /// Notification codes count down from HDN_FIRST, -300, with each member subtracting its
        /// offset: HDN_ITEMCLICKW is -322, HDN_BEGINTRACKW -326 and HDN_ENDTRACKW -327.
        /// </summary>
        HDN_FIRST = -300,

        HDN_BEGINTRACKW = (HDN_FIRST - 26),

        HDN_ENDTRACKW = (HDN_FIRST - 27),

        HDN_ITEMCLICKW = (HDN_FIRST - 22)
    }

    /// <summary>
    /// HDF_LEFT, HDF_RIGHT and HDF_CENTER fill the low two bits as an alignment field, and the
    /// other members are single bits ORed on top; for example, HDF_CENTER | HDF_STRING gives
    /// 0x4002.
    /// </summary>
    public enum HeaderFormat : int
    {
        HDF_LEFT = 0x0000,

        HDF_RIGHT = 0x0001,

        HDF_CENTER = 0x0002,

        HDF_STRING = 0x4000,

        HDF_BITMAP_ON_RIGHT = 0x1000,

        HDF_IMAGE = 0x0800,

        /// <summary>
        /// HDF_SORTUP 0x0400 and HDF_SORTDOWN 0x0200 are separate bits, so changing the sort
        /// direction means clearing the old bit as well as setting the new one; leaving both set
        /// gives 0x0600.
        /// </summary>
        HDF_SORTUP = 0x0400,

        HDF_SORTDOWN = 0x0200
    }

    /// <summary>
    /// Mask bits that say which item fields a get or set message reads or writes; for example,
    /// HDI_TEXT | HDI_FORMAT is 0x0006. HDI_HEIGHT equals HDI_WIDTH, 0x0001, so both names select
    /// the same bit.
    /// </summary>
    public enum HeaderItemFlags : int
    {
        // HDI_WIDTH Width of the item.
        HDI_WIDTH = 0x0001,

        //The height cannot be retrieved or set by using the HDM_GETITEM or HDM_SETITEM message.
        //To retrieve or set the height, an application must use the HDM_LAYOUT message.
        HDI_HEIGHT = HDI_WIDTH,

        //pszText Address of the buffer containing the item text
        HDI_TEXT = 0x0002,

        //fmt Display format. Can be one of the following values: HDF_LEFT Item text is left-aligned. The default is HDF_LEFT.
        //HDF_CENTER Item text is centered.
        //HDF_RIGHT Item text is right-aligned.
        //HDF_BITMAP Item displays a bitmap. The bitmap that it displays is the image in the image list. 
        //Windows XP: The bitmap is identified by either the hbm or iImage member.
        //  If neither member is set, the index of the current item is used. Windows
        //XP or later: The header control must have an image list created with the
        //HDM_SETIMAGELIST message so it knows which bitmap to draw. On earlier
        //versions of Windows, the caller must display the bitmap. Since the header
        //control is a child window, this can be accomplished by measuring the
        //control's origin and then creating a DC to the parent and drawing the
        //bitmap adjacent to the header control.
        //HDF_BITMAP_ON_RIGHT Windows XP: Bitmap appears to the right
        //of text. Although earlier versions of Windows can recognize
        //this flag, the feature is supported on Windows XP and later
        //only.
        //HDF_STRING String-Item flag. The item is a string type item;
        //the pszText member is a pointer to the text. Should be
        //specified for every string or owner-drawn item. The header
        //control might not display string items unless this flag is set.
        //Windows NT/2000/Me/98/95: If HDF_OWNERDRAW is not set,
        //you must set the HDF_STRING flag to display the text.
        //Windows XP: HDF_STRING is presumed for simple header items
        //created with HDM_INSERTITEM or HDM_SETITEM
        //HDF_OWNERDRAW Owner-draw item. The parent window should
        //expect a WM_DRAWITEM message if this flag is specified.
        //Should not be specified when the HDF_STRING flag is set.
        //HDF_IMAGE Image-Item flag. The item is a bitmap; the iImage
        //member is the index of the bitmap to display. The bitmap that
        //it displays is the image in the image list.
        //HDF_BITMAP_ON_RIGHT Windows XP: This value is not
        //supported. Instead, the header control automatically places the
        //bitmap appropriately for the currently active visual theme.
        //HDF_SORTDOWN Windows XP: Y down visual cue displayed in the
        //header item on which Microsoft Windows Explorer has clicked.
        //HDF_SORTUP Windows XP: Y up visual cue displayed in the
        //header item on which Windows Explorer has clicked.
        HDI_FORMAT = 0x0004,

        //lParam Application-defined item data.
        HDI_LPARAM = 0x0008,

        //hbm Handle to the bitmap to display. This member is ignored unless
        //the header control has created an image list and the fmt member
        //includes the HDF_BITMAP flag. 
        //Windows XP and later: This member is not supported. Instead, the
        //interface automatically places the bitmap appropriately for the current
        //visual theme, based on the setting of the bitmap to the right of the header
        //item string.
        HDI_BITMAP = 0x0010,

        //iImage Index of the bitmap in the image list or the value -1 if there is no
        //bitmap. Requires an image list to have been created.
        //WindowsXP:
        //The bitmap is drawn centered in the first available gap above or below the
        //header control and above the image list-supplied bitmaps, if any. If the
        //gaps above and below are unavailable or too small, no bitmap is drawn and
        //no space is reserved.
        HDI_IMAGE = 0x0020,

        //HDI_DI_SETITEM Indicates whether the change is an item notification.
        //If the header item is being set instead of the header control itself, this
        //member is nonzero. Otherwise, it is zero.
        HDI_DI_SETITEM = 0x0040,

        //iOrder Order in which the item should be displayed relative to the other items in
        //the control. iOrder cannot be -1 and must be unique and less than the
        //total number of items in the Header control.
        //Windows XP:
        //If this member is omitted (not set), the item in the control nearest the
        //Header control item will receive the lowest value for this Order index. The
        //others through the last item in the control are increasingly higher.
        //• In a right-to-left layout, the highest iOrder item is the left-most item.
        //• In a left-to-right layout, the highest iOrder item is the right-most item.
        //• If you set one item's iOrder to a value higher than any other item, then
        //  the item is set in the Header as the right-most item if the Header is laid
        //  out left-to-right or left-most if laid out right-to-left.
        //• If you skip iOrder values, the next order value is ignored and the next
        //  incremental value applied.
        //  Example:
        //  Header items can normally have iOrder values 0-5
        //  Settings of 3,9,22,19,4,1 would result in item orders 2,4,5,3,1,0.
        HDI_ORDER = 0x0080
    }
    /// <summary>
    /// Extended list view style bits that are ORed together; for example, LVS_EX_GRIDLINES |
    /// LVS_EX_FULLROWSELECT is 0x21.
    /// </summary>
    public enum ListViewExStyles : int
    {
        LVS_EX_GRIDLINES = 0x00000001,
        LVS_EX_SUBITEMIMAGES = 0x00000002,
        LVS_EX_CHECKBOXES = 0x00000004,
        LVS_EX_TRACKSELECT = 0x00000008,
        LVS_EX_HEADERDRAGDROP = 0x00000010,
        LVS_EX_FULLROWSELECT = 0x00000020,
        LVS_EX_ONECLICKACTIVATE = 0x00000040
    }

    /// <summary>
    /// Mask bits that say which members of a list view item structure are valid; LVIF_NORECOMPUTE,
    /// 0x800, sits apart from the low run of 0x01 to 0x10.
    /// </summary>
    public enum ListViewItemFlags : int
    {
        LVIF_TEXT = 0x00000001,
        LVIF_IMAGE = 0x00000002,
        LVIF_PARAM = 0x00000004,
        LVIF_STATE = 0x00000008,
        LVIF_INDENT = 0x00000010,
        LVIF_NORECOMPUTE = 0x00000800
    }

    /// <summary>
    /// The low members are single state bits, while LVIS_OVERLAYMASK 0xF00 and LVIS_STATEIMAGEMASK
    /// 0xF000 each cover a four-bit field that holds an index. A state image index n is stored as n
    /// shifted left by 12, so index 2 becomes 0x2000.
    /// </summary>
    public enum ListViewItemStates : int
    {
        LVIS_FOCUSED = 0x1,
        LVIS_SELECTED = 0x2,
        LVIS_CUT = 0x4,
        LVIS_DROPHILITED = 0x8,
        LVIS_ACTIVATING = 0x20,
        LVIS_OVERLAYMASK = 0xF00,
        LVIS_STATEIMAGEMASK = 0xF000,
    }
}
