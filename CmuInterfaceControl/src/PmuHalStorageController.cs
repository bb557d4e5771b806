/*
 * Reads and writes the PMU's HAL storage parameters with one message exchange each.
 */
using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    public class PmuHalStorageController : Controller
    {
        /// <summary>
        /// Gets HAL storage parameters
        /// </summary>
        public PmuHalStorage GetHalStorage()
        {
            var response = Get(new PmuGetHalStorageMessage());
            var reply = new PmuGetHalStorageReply(response);
            return reply.HalStorage;
        }

        /// <summary>
        /// Sets HAL storage parameters
        /// </summary>
        public void SetHalStorage(PmuHalStorage pmuHalStorage)
        {
            // Throws unless the PMU acks with the class and type of this set message.
            Set(new PmuSetHalStorageMessage(pmuHalStorage));
        }
    }
}
