/*
 * Reads and sets CMU lines through GpioController: two digital inputs, a button, two relay outputs
 * and the BIOS write enable. Each method creates its own controller and reports Valid only when
 * every read or write in it has completed. Exceptions are logged rather than thrown. Reads map
 * only Active to true, and writes map true to Active and false to Inactive.
 */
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
            // Both entries default to false. If the second read throws, res[0] keeps its value,
            // res[1] stays false, and status stays NotResponsive.
            bool[] res = new bool[2];
            status = Status.NotResponsive;

            try
            {
                // Get Input 0 state
                var type = IoType.Din0;
                var val = controller.GetState(type);
                res[0] = val == IoState.Active;

                // Get Input 1 state
                type = IoType.Din1;
                val = controller.GetState(type);
                res[1] = val == IoState.Active;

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
                var type = IoType.Button;
                var val = controller.GetState(type);
                res = (val == IoState.Active);

                status = Status.Valid;
            }
            catch (Exception ex)
            {
                // The catch resets res, so a failed read always reports the button as inactive.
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
                // Relay 1 selects Dout1; any other number, including 0 or 2, selects Dout0.
                if (relayNumber == 1)
                {
                    type = IoType.Dout1;
                }
                else
                {
                    type = IoType.Dout0;
                }

                var val = controller.GetState(type);
                res = (val == IoState.Active);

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
            // Index 0 holds Dout0 and index 1 holds Dout1, matching the relay numbers used by
            // GetRelayStatus and SetRelayStatus; a failure partway leaves the same partial result
            // as GetInputsStatus.
            bool[] res = new bool[2];
            status = Status.NotResponsive;

            try
            {
                // Get Relay 0 state
                var type = IoType.Dout0;
                var val = controller.GetState(type);
                res[0] = val == IoState.Active;

                // Get Relay 1 state
                type = IoType.Dout1;
                val = controller.GetState(type);
                res[1] = val == IoState.Active;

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
                var type = relay == 1 ? IoType.Dout1 : IoType.Dout0;

                // The relay mapping matches GetRelayStatus: 1 is Dout1 and anything else is Dout0.
                var val = state ? IoState.Active : IoState.Inactive;

                controller.SetState(type, val);
                // Valid is set only after SetState returns, so an exception leaves NotResponsive.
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
                var type = IoType.DoutBiosWriteEnable;
                // BIOS write enable is an output line, read back the same way as the relays.
                var val = controller.GetState(type);
                res = (val == IoState.Active);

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
                var type = IoType.DoutBiosWriteEnable;
                var val = writeEnable ? IoState.Active : IoState.Inactive;

                controller.SetState(type, val);
                // As with the relays, Valid only means SetState returned without throwing; the
                // line is not read back here.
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
