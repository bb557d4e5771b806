/*
 * Base for PMU messages; it only forwards the command class to CommMessage.
 */
using CmuInterfaceControl;

namespace CmuInterfaceControl.Messages {
    public class PmuCommMessage : CommMessage {
        public PmuCommMessage(CommMessage.CommandClass commClass) : base(commClass) {
        }
    }
}
