using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    public class PmuLedController : Controller
    {
        /// <summary>
        /// Gets the LED status of the PMU.
        /// </summary>
        public PmuLed GetLedStatus()
        {
            var response = Get(new PmuGetLedMessage());
            var reply = new PmuGetLedReply(response);
            return reply.LedStatus;
        }
        /// <summary>
        /// Sets the LED status of the PMU.
        /// </summary>
        public void SetLedStatus(PmuLed state)
        {
            Set(new PmuSetLedMessage(state));
        }
    }
}
