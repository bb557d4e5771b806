/*
 * Connects a WPF window to the TWAIN base class and turns scanned pages into BitmapSource images.
 * Init starts GDI+, initializes the base with the window handle, and hooks the window's message
 * loop so that WindowProc sees every message. BeginAcquire starts an acquisition and keeps a
 * pending AsyncResult. When the source signals a transfer, WindowProc converts each DIB handle
 * through GDI+ into a BGRA BitmapSource that carries the device resolution, stores the list in
 * m_result and closes the source. Closing the source completes the pending result, so EndAcquire
 * then returns the list that WindowProc stored.
 */
namespace Lantedor.Multimedia.Twain
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Drawing;
    using Lantedor.Interop.PInvoke;
    using System.Windows;
    using Lantedor.Diagnostics.Logging;

    /// <summary>
    /// Init must run before BeginAcquire, because TWAIN transfers reach this class only through the
    /// message hook that Init installs.
    /// </summary>
    public class TwainWPF : Twain
    {
        /// <summary>
        /// Handle of the message window.
        /// </summary>
        private IntPtr m_hwnd;

        /// <summary>
        /// Windows message queue monitor.
        /// </summary>
        private HwndSource m_source;

        /// <summary>
        /// Scanned images
        /// </summary>
        private List<BitmapSource> m_result;

        /// <summary>
        /// Holds the acquisition in progress. It is set only when Acquire succeeds, and
        /// CompleteAsyncResult completes and clears it; both CloseSrc and the next BeginAcquire
        /// call that method.
        /// </summary>
        private AsyncResult m_asyncResult;

        /// <summary>
        /// Token returned by GdiplusStartup, released by Finish.
        /// </summary>
        private IntPtr m_gdipToken;

        /// <summary>
        /// Mirrors the GDI+ startup input record field for field, and sequential layout keeps the
        /// order that the native call reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct StartupInput
        {
            public int GdiplusVersion;
            public IntPtr DebugEventCallback;
            public bool SuppressBackgroundThread;
            public bool SuppressExternalCodecs;
        }

        /// <summary>
        /// Receives the pointers that GdiplusStartup writes back; the code reads neither of them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct StartupOutput
        {
            public IntPtr hook;
            public IntPtr unhook;
        }

        /// <summary>
        /// GDI+ has to be started before the flat API calls below are used, and Init does that
        /// once.
        /// </summary>
        [DllImport("gdiplus.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int GdiplusStartup(out IntPtr token, ref StartupInput input, out StartupOutput output);

        [DllImport("gdiplus.dll", ExactSpelling = true)]
        private static extern void GdiplusShutdown(IntPtr token);

        [DllImport("gdiplus.dll", ExactSpelling = true)]
        private static extern int GdipDisposeImage(HandleRef image);

        [DllImport("gdiplus.dll", ExactSpelling = true)]
        private static extern int GdipCreateBitmapFromGdiDib(IntPtr bminfo, IntPtr pixdat, ref IntPtr image);

        [DllImport("gdiplus.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GdipCreateHBITMAPFromBitmap(HandleRef nativeBitmap, out IntPtr hbitmap, int argbBackground);

        /// <summary>
        ///     Initializes the TwainWPF using a window.
        /// </summary>
        /// <param name="window">Any wpf window. Cannot be null pointer.</param>
        /// <remarks>The window must be fully initialized and loaded before calling Init.</remarks>
        public void Init(global::System.Windows.Window window)
        {
            if (window is null)
            {
                throw new ArgumentNullException();
            }
            // A window that is not loaded may not have a handle yet, so this check comes before
            // the handle is read.
            if (!window.IsLoaded)
            {
                throw new Exception("The specified window is not loaded yet");
            }

            var windowinteractionHelper = new WindowInteropHelper(window);
            m_hwnd = windowinteractionHelper.Handle;
            if (m_hwnd == IntPtr.Zero)
            {
                throw new Exception("Invalid window");
            }
            m_source = HwndSource.FromHwnd(m_hwnd);

            if (m_source != null)
            {
                IntPtr gdipToken;
                var input = new StartupInput();
                // Only the version is set; the other fields keep their default zero or false
                // values.
                input.GdiplusVersion = 1;
                StartupOutput output;
                if (m_gdipToken == IntPtr.Zero)
                {
                    GdiplusStartup(out gdipToken, ref input, out output);
                    m_gdipToken = gdipToken;
                }
                // The base is initialized with the handle before the hook is added, so it is ready
                // before WindowProc forwards the first message.
                Init(m_hwnd);
                m_source.AddHook(WindowProc);
            }
            else // Throw an error
            {
                throw new Exception("Invalid window");
            }
        }

        /// <summary>
        /// Capture an image from a scanner.
        /// </summary>
        public IAsyncResult BeginAcquire(AsyncCallback callback, object state)
        {
            return BeginAcquire(true, callback, state);
        }

        /// <summary>
        /// Capture an image from a scanner.
        /// </summary>
        /// <param name="showUI"></param>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        public IAsyncResult BeginAcquire(bool showUI, AsyncCallback callback, object state)
        {
            // Completes any earlier acquisition that is still pending, so its waiter is released
            // before a new result replaces it.
            CompleteAsyncResult();
            var ar = new AsyncResult(callback, state);
            // When Acquire fails, the result completes at once and nothing new is stored.
            // EndAcquire then returns whatever m_result last held, or null if no transfer has
            // happened yet.
            if (Acquire(showUI))
            {
                m_asyncResult = ar;
                // Wait for transfer to be completed.
                WaitCallback t = delegate (object a)
                {
                    ar.Wait();
                };

                // The wait runs on a thread-pool thread, so the UI thread stays free to pump the
                // messages that carry the transfer.
                ThreadPool.QueueUserWorkItem(t);
            }
            else
            {
                ar.Complete(null);
            }
            return ar;
        }

        /// <summary>
        /// Capture an image from a scanner.
        /// </summary>
        public List<BitmapSource> EndAcquire(IAsyncResult ar)
        {
            // Any other IAsyncResult type is passed over, and the stored list is returned as it
            // is.
            var asyncResult = ar as AsyncResult;
            asyncResult?.EndInvoke();
            return m_result;
        }

        /// <summary>
        /// Close scanner
        /// </summary>
        public override void CloseSrc()
        {
            // Completing the pending result here is what ends an acquisition, because every close
            // path in WindowProc goes through this override.
            CompleteAsyncResult();
            base.CloseSrc();
        }

        /// <summary>
        /// Finish
        /// </summary>
        public override void Finish()
        {
            // m_source is null when Init was never called or failed before finding the source, and
            // then there is no hook to remove.
            if (m_source != null)
            {
                m_source.RemoveHook(WindowProc);
            }
            base.Finish();
            if (m_gdipToken != IntPtr.Zero)
            {
                GdiplusShutdown(m_gdipToken);
                m_gdipToken = IntPtr.Zero;
            }
        }

        private void CompleteAsyncResult()
        {
            if (m_asyncResult != null)
            {
                m_asyncResult.Complete(null);
                m_asyncResult = null;
            }
        }

        /// <remarks>
        /// Returns 96 for both axes when the resolution cannot be read.
        /// </remarks>
        private void GetDeviceDpiResolution(out uint dpiX, out uint dpiY)
        {
            // Set defaults
            dpiX = 96;
            dpiY = 96;

            // A capability that comes back as any type other than uint is ignored. An exception on
            // the Y read still keeps an X value that was already read.
            try
            {
                object valx = GetValue(new TwCapability(TwCap.XResolution));
                if (valx is uint)
                {
                    dpiX = (uint)valx;
                }

                object valy = GetValue(new TwCapability(TwCap.YResolution));
                if (valy is uint)
                {
                    dpiY = (uint)valy;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the address of the pixel bits inside a locked packed DIB. The bits follow the
        /// header, which is biSize bytes long, and the colour table of 4-byte entries.
        /// </summary>
        private IntPtr GetPixelInfo(IntPtr bmpptr)
        {
            var bmi = new BITMAPINFOHEADER();
            Marshal.PtrToStructure(bmpptr, bmi);

            Rectangle rect = new Rectangle(0, 0, 0, 0);
            rect.X = rect.Y = 0;
            rect.Width = bmi.biWidth;
            rect.Height = bmi.biHeight;

            // Rows are padded to 32 bits. For example, width 100 at 24 bits gives 2400 bits, which
            // rounds to 2400 and shifts to 300 bytes per row; that is then multiplied by the
            // height.
            if (bmi.biSizeImage == 0)
            {
                bmi.biSizeImage = (((bmi.biWidth * bmi.biBitCount) + 31) & ~31) >> 3;
                bmi.biSizeImage *= bmi.biHeight;
            }

            int palettesize = bmi.biClrUsed;
            // When biClrUsed is zero, formats of 8 bits or less carry a full table. For 8 bits
            // that is 256 entries, or 1024 bytes, so with a 40-byte header the pixels start at 40
            // + 1024 = 1064; above 8 bits no table is counted.
            if (palettesize == 0 && bmi.biBitCount <= 8)
                palettesize = (1 << (int)bmi.biBitCount);

            palettesize *= 4;
            return IntPtr.Add(bmpptr, bmi.biSize + palettesize);
        }

        /// <summary>
        /// Handle messages from windows.
        /// </summary>
        /// <param name="hwnd">Window handle.</param>
        /// <param name="msg">Message.</param>
        /// <param name="wParam">Word parameter.</param>
        /// <param name="lParam">Long parameter.</param>
        /// <param name="handled">Message handled or not.</param>
        /// <returns>IntPtr</returns>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The WPF hook arguments are repacked into a Windows Forms Message because PassMessage
            // takes that type.
            var winMsg = new Message();
            winMsg.HWnd = hwnd;
            winMsg.Msg = msg;
            winMsg.WParam = wParam;
            winMsg.LParam = lParam;
            TwainCommand cmd = PassMessage(ref winMsg);
            // Messages that are not TWAIN messages return zero with handled left false, so WPF
            // still processes them.
            if (cmd == TwainCommand.Not)
            {
                return IntPtr.Zero;
            }
            switch (cmd)
            {
                // Both close commands end the session the same way, and that also completes the
                // pending acquisition.
                case TwainCommand.CloseRequest:
                    CloseSrc();
                    break;
                case TwainCommand.CloseOk:
                    CloseSrc();
                    break;
                case TwainCommand.DeviceEvent:
                    break;
                case TwainCommand.TransferReady:
                    // Each entry is a global memory handle that holds one page as a packed DIB.
                    ArrayList pics = TransferPictures();
                    // Dots per inch
                    uint dpix = 96, dpiy = 96;
                    GetDeviceDpiResolution(out dpix, out dpiy);
                    // A new list replaces the previous result. It is sized for every page,
                    // although a page whose conversion fails or throws is left out and the loop
                    // moves on.
                    m_result = new List<System.Windows.Media.Imaging.BitmapSource>(pics.Count);
                    for (int i = 0; i < pics.Count; ++i)
                    {
                        IntPtr bmpptr = (IntPtr)pics[i];
                        IntPtr hbmp = IntPtr.Zero;
                        try
                        {
                            IntPtr bmpData = WindowsAPI.GlobalLock(bmpptr);
                            IntPtr pixptr = GetPixelInfo(bmpData);
                            IntPtr bitmapPtr = IntPtr.Zero;
                            // A status of 0 means GDI+ Ok; any other status skips the page without
                            // throwing.
                            var status = GdipCreateBitmapFromGdiDib(bmpData, pixptr, ref bitmapPtr);
                            if (status == 0)
                            {
                                GdipCreateHBITMAPFromBitmap(new HandleRef(this, bitmapPtr), out hbmp, 0);
                                GdipDisposeImage(new HandleRef(this, bitmapPtr));
                                // The pixels are copied into a new Bgra32 bitmap, so the image no
                                // longer depends on the HBITMAP deleted in finally and it carries
                                // the scanner's DPI.
                                var bmSource = Imaging.CreateBitmapSourceFromHBitmap(hbmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                                var width = bmSource.PixelWidth;
                                var height = bmSource.PixelHeight;
                                // Four bytes per pixel, matching Bgra32, with no row padding.
                                var stride = width * 4;
                                var data = new byte[stride * height];
                                bmSource.CopyPixels(data, stride, 0);
                                var img = BitmapSource.Create(width, height, dpix, dpiy, PixelFormats.Bgra32, null,
                                    data, stride);
                                m_result.Add(img);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // The global handle and the HBITMAP are released for every page,
                            // whether conversion succeeded, was skipped or threw.
                            if (bmpptr != IntPtr.Zero)
                            {
                                WindowsAPI.GlobalFree(bmpptr);
                            }
                            if (hbmp != IntPtr.Zero)
                            {
                                WindowsAPI.DeleteObject(hbmp);
                            }
                        }
                    }
                    CloseSrc();

                    break;
            }
            return IntPtr.Zero;
        }
    }
}
