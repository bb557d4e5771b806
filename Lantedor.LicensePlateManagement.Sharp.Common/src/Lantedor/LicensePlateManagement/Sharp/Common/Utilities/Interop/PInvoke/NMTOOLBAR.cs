/*
 * Toolbar notification data: the header, the button index and its description, and a text buffer
 * pointer with its length.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    public struct NMTOOLBAR
    {
        public NMHDR      hdr;
        public int        iItem;
        public TBBUTTON   tbButton;
        /// <summary>
        /// cchText is the number of characters in the buffer at pszText, so a writer must not
        /// exceed it.
        /// </summary>
        public int        cchText;
        public IntPtr     pszText;
        public RECT       rcButton;
    }
}
