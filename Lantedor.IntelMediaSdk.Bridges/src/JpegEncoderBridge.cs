/*
 * Wraps a native JPEG encoder held through a raw pointer. The shorter constructor forwards to an
 * overload that selects system memory. The property maps the native hardware-support level onto
 * the managed enum. Disposal closes and destroys the native object, then nulls the pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace Lantedor.IntelMediaSdk.Bridges
{
  public partial class JpegEncoderBridge : IDisposable
  {
    //#region Constructors
    public JpegEncoderBridge(int width, int height, int stride, [MarshalAs(UnmanagedType.U1)] bool luminanceOnly, Int32 quality) : 
      this(width, height, stride, luminanceOnly, quality, MemTypeBridge.System) {}

    //#endregion

    //#region Properties

    public unsafe HardwareSupportBridge EncodingHardwareSupport
    {
      get
      {
        // Dereferences the native pointer, so this must not be read after disposal, when the
        // pointer is null.
        switch (m_pJpegEncoder->EncodingHardwareSupport)
        {
          case HardwareSupport.None:
            return HardwareSupportBridge.None;
          case HardwareSupport.Partial:
            return HardwareSupportBridge.Partial;
          case HardwareSupport.Full:
            return HardwareSupportBridge.Full;
          default:
            // An unknown native value fails the assert in debug builds and reports None otherwise.
            System.Diagnostics.Debug.Assert(false);
            return HardwareSupportBridge.None;
        }
      }
    }
    //#endregion Properties

    //#region Private methods

    private void Cleanup()
    {
      DestroyJpegEncoder();
    }

    private unsafe void DestroyJpegEncoder()
    {
      if (m_pJpegEncoder != null)
      {
        // The encoder is closed before the native object is destroyed.
        m_pJpegEncoder->Close();
        m_pJpegEncoder->Destroy(m_pJpegEncoder);
        // Nulling the pointer makes repeated Dispose calls skip the native calls.
        m_pJpegEncoder = null;
      }
    }

    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool calledFromDispose)
    {
      // Both branches end in DestroyJpegEncoder, so the native encoder is released either way.
      if (calledFromDispose)
      {
        Cleanup();
      }
      else
      {
        //Release unmanaged resources here
        DestroyJpegEncoder();
      }
    }
    //#endregion Private methods

    //#region Implementation of IDisposable
    public void Dispose()
    {
      Dispose(true);
      // The native encoder is already released, so finalization is suppressed.
      GC.SuppressFinalize(this);
    }

    //#endregion Implementation of IDisposable

    //#region Private members

    // Define the pointer to the Native Object
    private unsafe JpegEncoder* m_pJpegEncoder;

    //#endregion Private members
  }
}
