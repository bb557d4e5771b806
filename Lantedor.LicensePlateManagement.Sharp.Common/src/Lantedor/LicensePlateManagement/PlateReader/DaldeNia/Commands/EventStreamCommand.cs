/*
 * Holds the settings of an event stream command. A new instance starts with -1 for the id and
 * heartbeat and with null pin lists.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Commands
{
	public class EventStreamCommand
	{
		public EventStreamCommand()
		{
			EventStreamId = Heartbeat = -1;
			SubscribeInputPinEvents = UnsubscribeInputPinEvents = null;
		}

		public int EventStreamId { get; set; }
		public int Heartbeat { get; set; }
		public int[] SubscribeInputPinEvents { get; set; }
		public int[] UnsubscribeInputPinEvents { get; set; }
	}
}
