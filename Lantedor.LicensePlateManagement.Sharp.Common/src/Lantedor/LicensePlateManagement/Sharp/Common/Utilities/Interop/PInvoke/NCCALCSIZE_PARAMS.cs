namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Interop.PInvoke
{
    /// <summary>
    ///     Contains information an application can use while processing the WM_NCCALCSIZE
    ///     message to calculate the size, position, and valid contents of the client area
    ///     of a window. This structure is used for the lParam parameter of a
    ///     WM_NCCALCSIZE message. It is also used for the return value of WM_NCCALCSIZE.
    /// </summary>
    public struct NCCALCSIZE_PARAMS
    {
        // The new coordinates of a window that has been moved or resized,
        // that is, these are the coordinates of the window upon completion
        // of the operation being processed.
        public RECT rectProposed;

        // The coordinates of the window before it was moved or resized.
        public RECT rectBeforeMove;

        // The coordinates of the window's client area before the window was moved or resized.
        public RECT rectClientBeforeMove;

        // The size and position values of the window.
        public WINDOWPOS lpPos;
    }
}
