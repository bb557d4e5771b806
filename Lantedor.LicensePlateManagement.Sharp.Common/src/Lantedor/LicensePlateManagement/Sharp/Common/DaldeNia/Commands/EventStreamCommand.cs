/*
 * Settings for an event stream command: an id, a heartbeat and the input pins to subscribe or
 * unsubscribe. The constructor sets the numbers to -1 and the pin arrays to null.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Commands
{
    public class EventStreamCommand
    {
        public int EventStreamId { get; set; }

        public int Heartbeat { get; set; }

        public int[] SubscribeInputPinEvents { get; set; }

        public int[] UnsubscribeInputPinEvents { get; set; }

        public EventStreamCommand()
        {
            EventStreamId = Heartbeat = -1;
            SubscribeInputPinEvents = UnsubscribeInputPinEvents = null;
        }
    }
}
