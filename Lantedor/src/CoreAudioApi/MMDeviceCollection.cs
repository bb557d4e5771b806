/*
 * Wraps a COM IMMDeviceCollection that internal code hands in. It reports the device count and
 * wraps the indexed IMMDevice in a new MMDevice object on every access.
 */
using System.Runtime.InteropServices;
using CoreAudioApi.Interfaces;

namespace CoreAudioApi
{
    public class MMDeviceCollection
    {
        public int Count
        {
            get
            {
                uint result;
                // Marshal.ThrowExceptionForHR turns a failing HRESULT from GetCount into an
                // exception instead of returning a count.
                Marshal.ThrowExceptionForHR(_MMDeviceCollection.GetCount(out result));
                return (int)result;
            }
        }

        public MMDevice this[int index]
        {
            get
            {
                IMMDevice result;
                Marshal.ThrowExceptionForHR(_MMDeviceCollection.Item((uint)index, out result));
                return new MMDevice(result);
            }
        }

        private IMMDeviceCollection _MMDeviceCollection;

        internal MMDeviceCollection(IMMDeviceCollection parent)
        {
            _MMDeviceCollection = parent;
        }
    }
}
