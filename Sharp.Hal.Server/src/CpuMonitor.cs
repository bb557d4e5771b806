using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using DriverHelper;
using Sharp.Logger.Client;

namespace Lantedor.Sharp.Hal
{
    /// <summary>
    /// This class provides CPU temperature information
    /// </summary>
    public class CpuMonitor
    {
        #region Private Static Member

        private const string LoggerSource = "Sharp HAL";
        private const string LoggerVerboseSource = "Sharp HAL (Verbose)";

        // Constants definitions
        private const string DeviceName = @"\\.\Cmu";

        // Junction temperature maximum
        private const int MaxJunctionTemp = THERMAL_TEMP_MAXIMUM;

        #endregion

        #region Get CPU temperature method

        public static bool GetCpuTemperature(out double cpuTemperature)
        {
            ulong thermStatus;

            bool success = false;
            try
            {
                // Extract temperature
                using (var driverInterface = new DriverInterface(DeviceName))
                {
                    GetThermStatus(driverInterface, out thermStatus);
                }

                // Temperature is a 7-bit value which is the range from zero (0d) to negative sixty-three (-63d)
                ulong digi_temp = (thermStatus & (ulong) THERMAL_STATUS.DIG_TEMP) >> 16;
                // Convert temperature to signed integer value
                int digiTemp = Convert.ToInt32(digi_temp);
                // Temperature is referenced to Junction Temperature Maximum
                cpuTemperature = Convert.ToDouble(MaxJunctionTemp - digiTemp);

                if (cpuTemperature > SensorTempMax || cpuTemperature < SensorTempMin)
                {
                    //Sensor fail
                    Log.LogWarning(LoggerSource, $"[GetCpuTemperature] Temp sensor fail, Thermal Status: {thermStatus:X}");
                }
                else
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                cpuTemperature = 0;
                Log.LogWarning(LoggerSource, $"[GetCpuTemperature] DriverInterface communication is failing: {ex}", ex);
            }
            return success;
        }

        private static unsafe void GetThermStatus(DriverInterface driverInterface, out ulong thermStatus)
        {
            // DeviceIoControl
            fixed (ulong* argv = &thermStatus)
            {
                // Thermal Status
                var ioctl = DriverInterface.CtlCode(FILE_DEVICE_CMU, IOCTL_TEMP, METHOD_BUFFERED, FILE_ANY_ACCESS);

                // Call the driver
                int result = driverInterface.GetCommand(
                    ioctl, new IntPtr((void*) argv), (uint) Marshal.SizeOf<ulong>(argv[0]));

                // Raise exception on error
                if (result != 0)
                    throw new Win32Exception(result);
            }
        }

        // Junction temperature maximum
        private const int THERMAL_TEMP_MAXIMUM = 110;
        private const int SensorTempMax = 110;
        private const int SensorTempMin = -45;

        #region Driver specific constants

        // Thermal status
        private enum THERMAL_STATUS : ulong
        {
            DIG_TEMP = 0x7F <<16
        }

        // Driver IO control definitions
        private const uint FILE_DEVICE_CMU = 0x7;
        private const uint IOCTL_TEMP = 0x805;
        private const uint METHOD_BUFFERED = 0;
        private const uint FILE_ANY_ACCESS = 0;

        #endregion

        #endregion
    }
}
