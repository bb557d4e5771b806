using System;
using System.Threading;
using CmuInterfaceControl.Messages;
using DriverHelper;

namespace CmuInterfaceControl
{
    public class FirmwareController : Controller
    {
        /// <summary>   Enter the bootloader on the CPU. </summary>
        public bool EnterBootMode(McuTarget mcuTarget)
        {
            bool bootModeEntered = false;

            // All except original CPU revision A supports bootloader commands.
            try
            {
                // On PMU just send the start firmware update message prior to the hardware being put in reset.  Can't wait for
                // a response as everything, both hardware and firmware, will be in reset.
                if (mcuTarget == McuTarget.Pmu)
                {
                    Set(new FirmwareUpdateStartMessage());
                }

                CmuDriverAccess.SetBootloaderMode(mcuTarget, true);
                bootModeEntered = (mcuTarget == McuTarget.Pmu); // For PMU 
            }
            catch (Exception)
            {
            }

            // The original CPU revision A, doesn't support bootloader command set.  Needs a pin toggle.
            try
            {
                if (mcuTarget == McuTarget.Cmu)
                {
                    CmuDriverAccess.SetBootPins(3);
                    Thread.Sleep(100);
                    CmuDriverAccess.SetBootPins(1);
                    Thread.Sleep(100);
                    CmuDriverAccess.SetBootPins(0);
                    bootModeEntered = true; // For CPU
                }
            }
            catch (Exception)
            {
            }

            return bootModeEntered;
        }

        /// <summary>   Exit the boot mode on the CPU. </summary>
        public void ExitBootMode(McuTarget mcuTarget)
        {
            // The original CPU revision, doesn't support bootloader command set.  Needs a pin toggle.
            try
            {
                if (mcuTarget == McuTarget.Cmu)
                {
                    CmuDriverAccess.SetBootPins(2);
                    Thread.Sleep(100);
                    CmuDriverAccess.SetBootPins(0);
                    Thread.Sleep(100);                    
                }

                CmuDriverAccess.SetBootloaderMode(mcuTarget, false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary> Get CPU production ID. </summary>
        public uint GetProductionId()
        {
            return CmuDriverAccess.ReadProductionIdPins();
        }

        /// <summary>   Get the CPU PCB Version. </summary>
        public Version GetCpuPcbVersion()
        {
            var pcbNumber = GetProductionId();
            var major = ((int)(pcbNumber & 0x03) << 0);
            var minor = ((int)(pcbNumber & 0x1C) >> 2);
            var version = new Version(major, minor);

            return version;
        }
        
        /// <summary>   Get the version of the firmware running on the MCU. </summary>
        public Version GetVersion(McuTarget mcuTarget)
        {
            var requestMessage = new GetFirmwareVersionMessage();
            var response = Get(mcuTarget, requestMessage);
            var reply = new GetFirmwareVersionReply(response);
            return reply.FirmwareVersion;
        }

        /// <summary>   Gets Serial Port Based IO Object to Communicate with Cpu Bootloader. </summary>
        public SerialPortStream GetBootloaderSerialPortStream()
        {
            return CmuDriverAccess.GetSerialPortStream();
        }
    }
}
