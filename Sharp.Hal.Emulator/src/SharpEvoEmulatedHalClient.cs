/*
 * Implements IHalClient entirely in memory without touching any device. Setters store values in
 * fields and getters read them back. Version lists, monitor readings, LED status, pulse limits and
 * the illuminator ID are fixed constants. The relay, aux input, covert-mode and serial-number
 * arrays have fixed lengths: an out-of-range index is ignored on write and reads as false.
 * Connect, Dispose, Reboot and the hold/cancel methods do nothing, so callers need no particular
 * call order and there is no state to tear down.
 */
using System.Collections.Generic;
using System.Linq;
using Lantedor.Sharp.Hal;
using Lantedor.Sharp.Hal.Io;
using IllumIDType = Lantedor.Sharp.Hal.Io.CommandManager.IllumIDType;
using LedDisplay = Lantedor.Sharp.Hal.Io.CommandManager.LedDisplay;

namespace Sharp.Hal.Emulator
{
   public class SharpEvoEmulatedHalClient : IHalClient
   {
      #region Fields

      /// <summary>
      /// Filled in the constructor with one letter per aux input, so its length follows
      /// AuxInputStates.
      /// </summary>
      protected readonly string[] AuxInputNames;
      /// <summary>
      /// Filled in the constructor with "1", "2" and so on; its count is taken from AuxInputStates,
      /// not AuxOutputStates.
      /// </summary>
      protected readonly string[] RelayNames;
      /// <summary>
      /// Four inputs, valid indices 0 to 3; every entry starts false.
      /// </summary>
      protected readonly bool[] AuxInputStates = new bool[4];
      /// <summary>
      /// Four relay states, valid indices 0 to 3; every entry starts false.
      /// </summary>
      protected readonly bool[] AuxOutputStates = new bool[4];
      /// <summary>
      /// Holds a single camera, so only cameraIndex 0 can be read or replaced by the serial-number
      /// setters.
      /// </summary>
      protected readonly string[] CameraSerialNumbers = { "G11850000848019A" };
      /// <summary>
      /// Holds one element, so covert mode can only be stored and read for cameraIndex 0.
      /// </summary>
      protected readonly bool[] m_statusLedCovertMode = new bool[1];

      /// <summary>
      /// Written by both SetButtonState and SetResetButtonState, so the two buttons share one
      /// value.
      /// </summary>
      protected bool ButtonStatus;
      protected bool EnableWatchdog;
      protected bool HealthMonitorEnabled;
      /// <summary>
      /// Reported by GetFrameRate until SetFrameRate replaces it.
      /// </summary>
      protected double Framerate = 30;
      protected bool StatusLedFocusMode;
      protected bool StatusLedUpdateMode;

      #endregion

      #region Constructors

      public SharpEvoEmulatedHalClient()
      {
         List<string> names = new List<string>();
         for (int i = 0; i < AuxInputStates.Length; ++i)
         {
            // Adds i to the code point of "A" and converts it back to a string, so i = 0 gives "A"
            // and i = 3 gives "D".
            names.Add(char.ConvertFromUtf32(char.ConvertToUtf32("A", 0) + i));
         }
         AuxInputNames = names.ToArray();

         names = new List<string>();
         // This loop also runs to AuxInputStates.Length, so the relay names come out as "1" to
         // "4". They match the four relay slots only because both arrays have length 4.
         for (int i = 0; i < AuxInputStates.Length; ++i)
         {
            names.Add((i + 1).ToString());
         }
         RelayNames = names.ToArray();
      }
      #endregion

      #region IHalClient

      public void Dispose()
      {
      }

      public void Connect(int timeout)
      {
      }

      public string SetEvoInterfaceInfo(EvoInterfaceInfoClass evoInterfaceInfo)
      {
         // Returns the text "True", which is what bool.ToString produces.
         return true.ToString();
      }

      public string StartCameraLocate(int cameraNumber, int locateTime)
      {
         return true.ToString();
      }

      public void Reboot(string requesterName)
      {
      }

      public string[] GetFirmwareVersions(int formatNumber)
      {
         // Format 1 returns "name|value" pairs, where some values are empty after the bar. Formats
         // 2 and 3 return empty arrays. Any other number returns null, so callers must check for
         // null before iterating.
         switch (formatNumber)
         {
            case 1:
               {
                  return new[]
                  {
                     "FpgaMon_Fpga_FirmVersion|1.7.2457",
                     "FpgaMon_Fpga_PcbVersion|3.7",
                     "Cmui_Cmu_FirmVersion|1.6.2463.0",
                     "Cmui_Pmu_RunningFirmVersion|1.2.2448.0",
                     "Hal_Hal_FirmVersion|12.2.123.0",
                     "Cmui_Cpu_PcbVersion|3.7",
                     "System_QuaneVikDrvr_FirmVersion|12.2.0.19",
                     "System_CpmuDrvr_FirmVersion|16.55.17.534",
                     "System_FpgaFlashDrvr_FirmVersion|14.23.10.31",
                     "System_Bios_FirmVersion|",
                     "Evoi_LprCam_PcbVersion|1.7",
                     "Evoi_CtxCam_PcbVersion|1.7",
                     "Evoi_LprCam_CmosVersion|1876.8704",
                     "Evoi_CtxCam_CmosVersion|9222.4864"
                  };
               }

            case 2:
               return new string[0];

            case 3:
               return new string[0];

            default:
               return null;
         }
      }

      public string[] GetMonitorData(int formatNumber)
      {
         // formatNumber is not used: every call returns the same fresh array of "name|value"
         // readings, and a few of them have an empty value.
         return
         (
            new[]
            {
               "Cmui_Cmu_LedString1Current|2.675",
               "Cmui_Cmu_LedString2Current|2.913",
               "Cmui_Cmu_SystemInputCurrent|0.000",
               "Cmui_Cmu_LprLedString1SupplyVoltage|22.736",
               "Cmui_Cmu_LprLedString2SupplyVoltage|25.936",
               "Cmui_Cmu_ContextLedStringSupplyVoltage|0.000",
               "Cmui_Cmu_LprLedString1CathodeVoltage|6.469",
               "Cmui_Cmu_LprLedString2CathodeVoltage|6.460",
               "Cmui_Cmu_BoardTemp|31.810",
               "Cmui_Cmu_IllumId|32.000",
               "Cmui_Cmu_IllumFail|False",
               "Cmui_Cmu_CommFail|False",
               "Cmui_Cmu_LprExposureLen|False",
               "Cmui_Pmu_Supply12v0psVoltage|11.303",
               "Cmui_Pmu_Supply3v3aVoltage|3.311",
               "Cmui_Pmu_Supply5v0aVoltage|5.058",
               "Cmui_Pmu_Supply1v0afVoltage|1.002",
               "Cmui_Pmu_Supply1v8aVoltage|1.797",
               "Cmui_Pmu_Supply1v0fVoltage|1.001",
               "Cmui_Pmu_Supply1v2fVoltage|1.203",
               "Cmui_Pmu_Supply2v5fVoltage|2.520",
               "Cmui_Pmu_SupplyVddqVoltage|1.344",
               "Cmui_Pmu_SupplyVddFpgaVoltage|0.680",
               "Cmui_Pmu_SupplyVcoreVoltage|0.883",
               "Cmui_Pmu_SupplyVgfxVoltage|0.965",
               "Cmui_Pmu_SupplyVttCpuVoltage|0.668",
               "Cmui_Pmu_Supply1v05sVoltage|1.053",
               "Cmui_Pmu_Supply1v5sVoltage|1.510",
               "Cmui_Pmu_PlatformMobile|False",
               "Cmui_Pmu_PoeLowPower|False",
               "Cmui_Pmu_Uptime|62833.000",
               "Cmui_Pmu_PowerGoodFail|0.000",
               "Cmui_Pmu_PowerFailReason|0.000",
               "Cmui_Pmu_ResetFlags|0.000",
               "Cmui_Pmu_CommFail|False",
               "FpgaMon_Fpga_DieTemp|58.322",
               "FpgaMon_Fpga_Ddr3CalibNotComplete|False",
               "FpgaMon_Fpga_Ddr3PllNotLocked|False",
               "FpgaMon_Fpga_CmosPllNotLocked|False",
               "FpgaMon_Fpga_PciePllNotLocked|False",
               "FpgaMon_Fpga_DmaError|False",
               "FpgaMon_Fpga_PcieErrors|False",
               "FpgaMon_Fpga_CtxSplitterError|False",
               "FpgaMon_Fpga_OscFreq|199993777.000",
               "FpgaMon_Pmu_OscFreq|31250140.000",
               "FpgaMon_Fpga_CommFail|False",
               "System_Cpu_DieTemp|56.000",
               "System_Cpu_CommFail|False",
               "Evoi_LprCam_WrongPcbLprSocket|False",
               "Evoi_CtxCam_WrongPcbCtxSocket|False",
               "Evoi_Platereader_CommFail|False",
               "QuaneVikDrvr_QuaneVikDrvr_DmaXferPairs|1884513.000",
               "QuaneVikDrvr_QuaneVikDrvr_DmaFillWarn|0.000",
               "QuaneVikDrvr_QuaneVikDrvr_VdmaLprErr|0.000",
               "QuaneVikDrvr_QuaneVikDrvr_VdmaCtxYErr|0.000",
               "QuaneVikDrvr_QuaneVikDrvr_VdmaCtxUVErr|1.000",
               "QuaneVikDrvr_QuaneVikDrvr_VdmaCtxMetaErr|1.000",
               "QuaneVikDrvr_QuaneVikDrvr_UserOverruns|21.000",
               "QuaneVikDrvr_QuaneVikDrvr_SeqFrmAct|0.000",
               "QuaneVikDrvr_QuaneVikDrvr_CdmaSgErr|0.000",
               "QuaneVikDrvr_QuaneVikDrvr_VdmaFrames|0.000",
               "QuaneVikDrvr_QuaneVikDrvr_FrameRate|0.000",
               "QuaneVikDrvr_QuaneVikDrvr_CommFail|False",
               "PerfCounter_Platereader_FrameRate|",
               "Hal_Platereader_NotRunning|",
               "PerfCounter_Platereader_CommFail|True"
            }
         );
      }

      public void CancelHoldReboot(string requesterName)
      {
      }

      public void HoldReboot(string requesterName, uint timeout)
      {
      }

      public void SetRelay(uint relayIndex, bool state)
      {
         // An index of 4 or more is dropped silently rather than throwing.
         if (relayIndex < AuxOutputStates.Length)
         {
            AuxOutputStates[relayIndex] = state;
         }
      }

      public void SetInputState(uint inputIndex, bool state)
      {
         if (inputIndex < AuxInputStates.Length)
         {
            AuxInputStates[inputIndex] = state;
         }
      }

      public double SetFrameRate(double frameRate)
      {
         // No range check or rounding is applied, so the value returned is always the value passed
         // in.
         Framerate = frameRate;

         return Framerate;
      }

      public void SetButtonState(bool state)
      {
         ButtonStatus = state;
      }

      public void SetStatusLedCovertMode(uint cameraIndex, bool covertMode)
      {
         // Only index 0 is in range; other indices are ignored.
         if (cameraIndex < m_statusLedCovertMode.Length)
         {
            m_statusLedCovertMode[cameraIndex] = covertMode;
         }
      }

      public void SetStatusLedUpdateMode(bool updateMode)
      {
         StatusLedUpdateMode = updateMode;
      }

      public void SetStatusLedFocusMode(bool focusMode)
      {
         StatusLedFocusMode = focusMode;
      }

      /// <summary>
      /// Writes the same field as SetButtonState, so GetButtonStatus reports whichever of the two
      /// was called last.
      /// </summary>
      public void SetResetButtonState(bool state)
      {
         ButtonStatus = state;
      }

      public double GetIlluminatorPulseDurationMax()
      {
         return 1.0;
      }

      public double GetIlluminatorConsecutivePulsesSumDurationsMax()
      {
         return 1.0;
      }

      public string[] GetRelaysNames()
      {
         // Hands out the internal array, so a caller that edits it changes the names every later
         // call sees.
         return RelayNames;
      }

      public bool[] GetRelays()
      {
         // Returns a copy, so callers cannot change the stored relay states through the result.
         return AuxOutputStates.ToArray();
      }

      public bool GetRelay(uint relayIndex)
      {
         // The length test short-circuits before indexing, so GetRelay(7) returns false instead of
         // throwing.
         return relayIndex < AuxOutputStates.Length && AuxOutputStates[relayIndex];
      }

      public string[] GetAuxInputNames()
      {
         // Returns the internal array itself, unlike GetAuxInputStates, which copies.
         return AuxInputNames;
      }

      public bool[] GetAuxInputStates()
      {
         return AuxInputStates.ToArray();
      }

      public LedDisplay GetLedStatus()
      {
         // Always reports LiveReady, whatever state has been set.
         return LedDisplay.LiveReady;
      }

      public bool GetButtonStatus()
      {
         return ButtonStatus;
      }

      public bool GetStatusLedCovertMode(uint cameraIndex)
      {
         return cameraIndex < m_statusLedCovertMode.Length && m_statusLedCovertMode[cameraIndex];
      }

      public bool GetStatusLedUpdateMode()
      {
         return StatusLedUpdateMode;
      }

      public bool GetStatusLedFocusMode()
      {
         return StatusLedFocusMode;
      }

      /// <summary>
      /// Always returns IllumIDInvalid; the public IllumId property exposes this value.
      /// </summary>
      private IllumIDType GetIllumId()
      {
         return IllumIDType.IllumIDInvalid;
      }

      public string[] GetCameraSerialNumbers()
      {
         // The result is a copy, so changing it does not change the stored serial numbers.
         return CameraSerialNumbers.ToArray();
      }

      /// <summary>
      /// Private overload that takes its parameters in the reverse order. The obsolete
      /// CameraSerialNumber setter uses it, and it behaves the same as the public version.
      /// </summary>
      private void SetCameraSerialNumber(string serialNumber, uint cameraIndex)
      {
         if (cameraIndex < CameraSerialNumbers.Length)
         {
            CameraSerialNumbers[cameraIndex] = serialNumber;
         }
      }

      public void SetCameraSerialNumber(uint cameraIndex, string serialNumber)
      {
         if (cameraIndex < CameraSerialNumbers.Length)
         {
            CameraSerialNumbers[cameraIndex] = serialNumber;
         }

      }

      public double GetFrameRate()
      {
         return Framerate;
      }

      /// <summary>
      /// Plain auto-property; no other member of this class reads or writes it.
      /// </summary>
      public bool StatusPlatereader
      {
         get;
         set;
      }

      public void SetEnableWatchdog(bool watchdogMode)
      {
         EnableWatchdog = watchdogMode;
      }

      public bool GetEnableWatchdog()
      {
         return EnableWatchdog;
      }

      public void SetEnableHealthMonitor(bool healthMonMode)
      {
         HealthMonitorEnabled = healthMonMode;
      }

      public bool GetEnableHealthMonitor()
      {
         return HealthMonitorEnabled;
      }

      [System.Obsolete("Please use GetCameraSerialNumber(uint) or GetCameraSerialNumbers() instead")]
      public string CameraSerialNumber
      {
         get
         {
            // Reads slot 0 of a copied array; the array always has one entry, so this does not
            // throw.
            return GetCameraSerialNumbers()[0];
         }
         set
         {
            SetCameraSerialNumber(value, 0);
         }
      }

      [System.Obsolete("Please use GetStatusLedCovertMode() or SetStatusLedCovertMode() instead")]
      public bool StatusLedCovertMode
      {
         get
         {
            return GetStatusLedCovertMode(0);
         }
         set
         {
            // Writes slot 0, the only slot m_statusLedCovertMode holds.
            SetStatusLedCovertMode(0, value);
         }
      }

      public IllumIDType IllumId
      {
         get
         {
            return GetIllumId();
         }
      }

      public string GetHalServiceVersion()
      {
         // A fixed string, not taken from the firmware version list.
         return "12.0.0.0";
      }

      #endregion
   }
}
