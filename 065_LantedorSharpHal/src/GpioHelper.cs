using System;
using Sharp.Logger.Client;
using CmuInterfaceControl;

namespace Lantedor.Sharp.Hal
{
    public class GpioHelper
    {
        #region Private Member
        private const string LoggerSource = "Sharp HAL";
        private const string LoggerVerboseSource = "Sharp HAL (Verbose)";
        #endregion

        #region Get Methods
        public static bool[] GetInputsStatus(out Status status)
        {
            var controller = new GpioController();
            bool[] res = new bool[2];
            status = Status.NotResponsive;

            try
            {
                // Get Input 0 state
                var type = IoType.Input0;
                var val = controller.GetState(type);
                res[0] = val == IoState.Set;

                // Get Input 1 state
                type = IoType.Input1;
                val = controller.GetState(type);
                res[1] = val == IoState.Set;

                status = Status.Valid;
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, $"[GetInputsStatus] Communication with CMU is failing: {ex.Message}", ex);
            }

            return res;

        }

        public static bool GetButtonStatus(out Status status)
        {
            var controller = new GpioController();
            bool res = false;
            status = Status.NotResponsive;

            try
            {
                // Get clear button state
                var type = IoType.ClearButton;
                var val = controller.GetState(type);
                res = (val == IoState.Set);

                status = Status.Valid;
            }
            catch (Exception ex)
            {
                res = false;
                Log.LogWarning(LoggerSource, $"[GetButtonStatus] Communication with CMU is failing: {ex.Message}", ex);
            }

            return res;
        }

        public static bool GetRelayStatus(uint relayNumber, out Status status)
        {
            var controller = new GpioController();
            bool res = false;
            status = Status.NotResponsive;

            try
            {
                // Get relay status
                IoType type;
                if (relayNumber == 1)
                {
                    type = IoType.Relay1;
                }
                else
                {
                    type = IoType.Relay0;
                }

                var val = controller.GetState(type);
                res = (val == IoState.Set);

                status = Status.Valid;
            }
            catch (Exception ex)
            {
                res = false;
                Log.LogWarning(LoggerSource, $"[GetRelayStatus] Communication with CMU is failing: {ex.Message}", ex);
            }

            return res;
        }

        public static bool[] GetRelaysStatus(out Status status)
        {
            var controller = new GpioController();
            bool[] res = new bool[2];
            status = Status.NotResponsive;

            try
            {
                // Get Relay 0 state
                var type = IoType.Relay0;
                var val = controller.GetState(type);
                res[0] = val == IoState.Set;

                // Get Relay 1 state
                type = IoType.Relay1;
                val = controller.GetState(type);
                res[1] = val == IoState.Set;

                status = Status.Valid;
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, $"[GetRelaysStatus] Communication with CMU is failing: {ex.Message}", ex);
            }

            return res;
        }
        #endregion

        #region Set Methods
        public static Status SetRelayStatus(uint relay, bool state)
        {
            var controller = new GpioController();
            Status status = Status.NotResponsive;

            try
            {
                // Select relay
                var type = relay == 1 ? IoType.Relay1 : IoType.Relay0;

                var val = state ? IoState.Set : IoState.NotSet;

                controller.SetState(type, val);
                status = Status.Valid;
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, $"[SetRelayStatus] Communication with CMU is failing: {ex.Message}", ex);
            }

            return status;
        }
        #endregion

        #region Bios Write Enable Methods
        /// <summary>
        /// Get Bios Write Enable Gpio
        /// </summary>
        /// <param name="status">Result status</param>
        /// <returns>Bios write enable state</returns>
        public static bool GetBiosWriteEnable(out Status status)
        {
            var controller = new GpioController();
            bool res = false;
            status = Status.NotResponsive;

            try
            {
                // Get BIOS Write Enable state
                var type = IoType.BiosWriteEnable;
                var val = controller.GetState(type);
                res = (val == IoState.Set);

                status = Status.Valid;
            }
            catch (Exception ex)
            {
                res = false;
                Log.LogWarning(LoggerSource, $"[GetBiosWriteEnable] Communication with CMU is failing: {ex.Message}", ex);
            }

            return res;
        }

        /// <summary>
        /// Set Bios Write Enable Gpio
        /// </summary>
        /// <param name="writeEnable">Bios write enable value to set</param>
        /// <returns>Result status</returns>
        public static Status SetBiosWriteEnable(bool writeEnable)
        {
            var controller = new GpioController();
            Status status = Status.NotResponsive;

            try
            {
                // Set BIOS Write Enable state
                var type = IoType.BiosWriteEnable;
                var val = writeEnable ? IoState.Set : IoState.NotSet;

                controller.SetState(type, val);
                status = Status.Valid;
            }
            catch (Exception ex)
            {
                Log.LogWarning(LoggerSource, $"[SetBiosWriteEnable] Communication with CMU is failing: {ex.Message}", ex);
            }

            return status;
        }
        #endregion
    }
}
