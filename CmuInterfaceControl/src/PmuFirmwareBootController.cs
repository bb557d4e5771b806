using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    public class PmuFirmwareBootController : Controller
    {
        /// <summary>
        /// Gets versions of PMU firmware and bootloader
        /// </summary>
        public PmuFirmwareBootVersion GetVersion()
        {
            var response = Get(new PmuFirmwareBootVersionMessage());
            var reply = new PmuFirmwareBootVersionReply(response);
            return reply.Versions;
        }
    }
}
