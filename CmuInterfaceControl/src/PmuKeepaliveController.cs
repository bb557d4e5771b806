using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    public class PmuKeepaliveController : Controller
    {
        /// <summary>
        /// Gets the Keepalive Controller status.
        /// </summary>
        public PmuKeepalive GetKeepaliveStatus()
        {
            var response = Get(new PmuGetKeepaliveMessage());
            var reply = new PmuGetKeepaliveReply(response);
            return reply.KeepaliveStatus;
        }
        /// <summary>
        /// Sets the Keepalive Controller status.
        /// </summary>
        public void SetKeepaliveStatus(PmuKeepalive state)
        {
            Set(new PmuSetKeepaliveMessage(state));
        }
    }
}
