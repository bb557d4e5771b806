/*
 * Forwards mode selection and a device query to static CaffeProxy calls inside unsafe blocks; one
 * SetMode overload also passes a device id and solver count, the other passes only the GPU flag.
 */
using System;
using System.Windows;

namespace CaffeBridge
{
    public class Interop
    {
        #region Set Mode
        static public void SetMode(bool isGpuMode, int deviceId, int solverCount)
        {
            unsafe
            {
                CaffeProxy.SetMode(isGpuMode, deviceId, solverCount);
            }
        }

        static public void SetMode(bool isGpuMode)
        {
            unsafe
            {
                CaffeProxy.SetMode(isGpuMode);
            }
        }
        #endregion

        #region Device Query
        static public void DeviceQuery()
        {
            unsafe
            {
                // The banner that follows is a fixed string, so it prints the same text whatever
                // this call finds.
                CaffeProxy.cpu_only_mode_nms();
                Console.WriteLine(" ===== CPU only =====");
            }
        }
        #endregion
    }
}
