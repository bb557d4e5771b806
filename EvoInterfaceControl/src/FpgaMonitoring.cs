using System;
using Quanevik;

namespace EvoInterfaceControl
{
    /// <summary>
    ///     Status flags for FPGA
    /// </summary>
    /// <remarks>
    ///     The flag is active low by the FpgaMonitoring class
    /// </remarks>
    public static class FpgaMonitoring
    {
        private const uint VALUE_200MHZ = 200000000U;
        private const uint VALUE_25MHZ = 25000000U;
        private const uint ACCEPTED_PPM_DEVIATION = 100U;
        private const uint FREQ_CNTR_1_ADDR = 72U;
        private const uint FREQ_CNTR_2_ADDR = 76U;
        private const uint DELTAT_CNTR_ADDR = 84U;
        private const uint DELTAT_MIN_ADDR = 88U;
        private const uint DELTAT_MAX_ADDR = 92U;
        private const uint XADC_CONVST_ADDR = 12U;
        private const uint XADC_CONVST_CYCLE_REG = 4000U;
        private const uint XADC_CONVST_TEMP_ENA = 2U;
        private const uint XADC_TEMP_ADDR = 512U;
        private const uint XADC_MAXTEMP_ADDR = 640U;
        private const uint XADC_MINTEMP_ADDR = 656U;
        private const double MAX_OPERATING_TEMP = 105.0;
        private const double MIN_OPERATING_TEMP = -45.0;
        private const uint STATUS_GPIO_ADDR = 0U;
        private const uint STATUS_HI_ERROR_MASK = 15U;
        private const uint STATUS_LO_ERROR_MASK = 240U;
        private static readonly FpgaMemoryAccess FpgaMemoryAccess;
        private static readonly GpioAccess GpioAccess;

        public enum FaultFlags
        {
            Ddr3CalibNotComplete = 0x1,
            Ddr3PllNotLocked = 0x2,
            CmosPllNotLocked = 0x4,
            PciePllNotLocked = 0x8,
            DmaError = 0x10,
            PcieErrors = 0x20,
            CtxSplitterError = 0x40
        }

        static FpgaMonitoring()
        {
            FpgaMemoryAccess = new FpgaMemoryAccess(new DriverAdapter());
            GpioAccess = new GpioAccess(FpgaMemoryAccess);
        }

        /// <summary>
        ///     Checks the FPGA for stability
        /// </summary>
        /// <param name="log">If TRUE will log it's stats</param>
        public static void Init(bool log)
        {
            double junctionTemp;
            double maxTemp;
            double minTemp;
            var version = GetFpgaVersion(log);
            Version pcbVersion = GetFpgaPcbVersion(log);
            uint status;
            bool crStatus = CheckStatusBits(out status, log);
            bool tempStatus = CheckFpgaTemperature(out junctionTemp, out maxTemp, out minTemp, log);
            uint frequency_200Mhz = GetFrequency_200Mhz();
            uint frequency_25Mhz = GetFrequency_25Mhz();
        }

        /// <summary>
        ///     Returns the FPGA firmware version as Version class.
        /// </summary>
        /// <param name="log">If TRUE logs the version</param>
        public static Version GetFpgaVersion(bool log)
        {
            Version version = FpgaMemoryAccess.GetFpgaVersion();
            if (log) Log.LogInformation(string.Format("FPGA Binary version: {0:D}.{1:D}.{2:D}", version.Major, version.Minor, version.Build));
            return version;
        }

        /// <summary>
        ///     Gets the PCB version read through GPIO
        /// </summary>
        /// <param name="log">If TRUE logs the PCB version</param>
        public static Version GetFpgaPcbVersion(bool log)
        {
            Version version = GpioAccess.GetFpgaPcbVersion();
            if (log) Log.LogInformation(string.Format("FPGA PCB version: {0:D} , PCB Assy: {1:D}", version.Major, version.Minor));
            return version;
        }

        /// <summary>
        ///     Checks if the FPGA is properly loaded and the PCIe communication is operational
        /// </summary>
        public static bool CheckFpgaComm()
        {
            uint version = FpgaMemoryAccess.ReadAddress(FpgaMemoryAccess.GPIO0_BASE, FpgaMemoryAccess.GPIO0_FPGAVERSION);
            return version != uint.MaxValue;
        }

        /// <summary>
        ///     Returns the 200 Mhz frequency detected by the FPGA
        /// </summary>
        public static uint GetFrequency_200Mhz()
        {
            const uint DIVIDER = 16;
            uint tmp = ReadTimer(FREQ_CNTR_1_ADDR);
            uint reference = tmp * DIVIDER;
            // counter:references = Ext_CLK_Hz : PCIE_CLK_Hz
            // Ext_CLK(restored) = PCIE_CLK / 13 * 4 * 2 ( *2 due to DDR :only rising edge used )
            uint value200Mhz = reference * 4 * 8 / 13;
            return value200Mhz;
        }

        /// <summary>
        ///     Returns the 25 Mhz frequency detected by the FPGA
        /// </summary>
        public static uint GetFrequency_25Mhz()
        {
            const uint DIVIDER = 2;
            uint tmp = ReadTimer(FREQ_CNTR_2_ADDR);
            uint reference = tmp * DIVIDER;
            // counter:references = Ext_CLK_Hz : PCIE_CLK_Hz
            uint value25Mhz = reference * 4 * 5 / 4;
            return value25Mhz;
        }

        /// <summary>
        ///     Returns the Exposure DeltaT detected by the FPGA
        /// </summary>
        public static double GetExposureDeltaTus(out double deltaTMin, out double deltaTMax)
        {
            double deltaT = ReadTimer(DELTAT_CNTR_ADDR) / 62.5;
            deltaTMin = ReadTimer(DELTAT_MIN_ADDR) / 62.5;
            deltaTMax = ReadTimer(DELTAT_MAX_ADDR) / 62.5;
            WriteTimer(DELTAT_MIN_ADDR, 0);
            WriteTimer(DELTAT_MAX_ADDR, 0);
            return deltaT;
        }

        /// <summary>
        ///     Prepare the FPGA to read the XADC for the temperature measurements
        /// </summary>
        /// <remarks>
        ///     Only run this once, otherwise you can mess up with the XADC privided sampling rate
        /// </remarks>
        public static void InitFpgaTemperature()
        {
            try
            {
                WriteXadc(XADC_CONVST_ADDR, XADC_CONVST_CYCLE_REG | XADC_CONVST_TEMP_ENA);
            }
            catch (Exception)
            {
                // just in case we try to run this several times
            }
        }

        /// <summary>
        ///     Convert the 12-bit adc value for temperature into a -55C.....+125C value
        /// </summary>
        /// <param name="tempAddress">Temperature address</param>
        public static double GetFpgaTemperature(uint tempAddress)
        {
            switch (tempAddress)
            {
                case XADC_TEMP_ADDR:
                case XADC_MAXTEMP_ADDR:
                case XADC_MINTEMP_ADDR:
                    WriteXadc(XADC_CONVST_ADDR, XADC_CONVST_CYCLE_REG);
                    uint tmp = ReadXadc(tempAddress) >> 4;
                    WriteXadc(XADC_CONVST_ADDR, XADC_CONVST_CYCLE_REG | XADC_CONVST_TEMP_ENA);
                    double calcTemp = ((float)tmp) * 503.975f / 4096.0f - 273.15f;
                    return calcTemp;
                default:
                    throw new Exception("[GetFpgaTemperature] Wrong temperature address requested!");
            }
        }

        /// <summary>
        ///     Check the FPGA junction temperature
        /// </summary>
        /// <param name="temp">Current temperature</param>
        /// <param name="maxTemp">Max temperature</param>
        /// <param name="minTemp">Min temperature</param>
        /// <param name="log">If TRUE logs the temperature information</param>
        public static bool CheckFpgaTemperature(out double temp, out double maxTemp, out double minTemp, bool log)
        {
            temp = GetFpgaTemperature(XADC_TEMP_ADDR);
            maxTemp = GetFpgaTemperature(XADC_MAXTEMP_ADDR);
            minTemp = GetFpgaTemperature(XADC_MINTEMP_ADDR);
            bool good = (temp <= MAX_OPERATING_TEMP) && (temp >= MIN_OPERATING_TEMP);
            if (log)
            {
                if (good)
                {
                    Log.LogDebug(string.Format("FPGA junction temperature: {0:0.0} °C, max: {1:0.0} °C, min: {2:0.0} °C",
                        temp, maxTemp, minTemp));
                }
                else
                {
                    Log.LogWarning(string.Format(
                        "FPGA junction temperature ALERT: {0:0.0} °C, max: {1:0.0} °C, min: {2:0.0} °C", temp, maxTemp,
                        minTemp));
                }
            }

            return good;
        }

        /// <summary>
        ///     Check the FPGA status flags and report according to given flags
        /// </summary>
        /// <param name="status">Read out flags</param>
        /// <param name="log">typeof(bool) True - logs to disk</param>
        public static bool CheckStatusBits(out uint status, bool log)
        {
            /* The bits in STATUS_HI_ERROR_MASK are active low and report PLL or DDR3 failures;
               the bits in STATUS_LO_ERROR_MASK report VDMA, CDMA or PCIe data errors. */
            uint flags = ReadStatus(STATUS_GPIO_ADDR);

            status = (flags & STATUS_LO_ERROR_MASK) | ((~flags) & STATUS_HI_ERROR_MASK);

            if (log)
            {
                if (status == 0)
                {
                    Log.LogDebug("FPGA status is OK");
                }
                else if ((status & STATUS_HI_ERROR_MASK) != 0)
                {
                    Log.LogWarning(string.Format(
                        "FPGA SERIOUS ERROR!!! Failure in PLLs or DDR3 : 0x{0:X}. FPGA clocks and/or DDR3 might be unusable",
                        status));
                }
                else if ((status & STATUS_LO_ERROR_MASK) != 0)
                {
                    Log.LogDebug(string.Format(
                        "FPGA WARNING!!! Errors in VDMA, CDMA, PCIE data : 0x{0:X}, but might be VDMA/CTX_CMOS not initialized",
                        status));
                }
                else
                {
                    Log.LogWarning(string.Format("FPGA ERROR!!! (unknown) : 0x{0:X}", status));
                }
            }
            return (status == 0);
        }

        /// <summary>
        ///     Utility function to compare a given frequency with an ideal value within the specified ppm accepted difference
        /// </summary>
        /// <param name="freq">Measured frequency</param>
        /// <param name="idealFreq">Ideal frequency</param>
        /// <param name="ppmDev">ppm accepted deviation</param>
        private static bool CheckFreq(uint freq, uint idealFreq, uint ppmDev)
        {
            uint refFreq = idealFreq / ACCEPTED_PPM_DEVIATION * ppmDev / 10000; // freq * ppm / 1E6
            bool ok = freq < (idealFreq + refFreq);
            ok = ok && (freq > (idealFreq - refFreq));
            return ok;
        }

        //
        // low level functions to access Quanevik FPGA's
        //
        #region FPGA level functions 

        private static uint ReadTimer(uint address)
        {
            return FpgaMemoryAccess.ReadAddress(FpgaMemoryAccess.TIME_CONTROLLER_BASE, address);
        }

        private static void WriteTimer(uint address, uint value)
        {
            FpgaMemoryAccess.WriteAddress(FpgaMemoryAccess.TIME_CONTROLLER_BASE, address, value);
        }

        private static uint ReadXadc(uint address)
        {
            return FpgaMemoryAccess.ReadAddress(FpgaMemoryAccess.XADC_BASE, address);
        }

        private static void WriteXadc(uint address, uint value)
        {
            FpgaMemoryAccess.WriteAddress(FpgaMemoryAccess.XADC_BASE, address, value);
        }

        private static uint ReadStatus(uint address)
        {
            return FpgaMemoryAccess.ReadAddress(FpgaMemoryAccess.STATUS_BITS_BASE, address);
        }

        #endregion
    }
}
