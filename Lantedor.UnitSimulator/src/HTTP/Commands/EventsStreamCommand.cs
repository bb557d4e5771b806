using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Commands
{
    /// <summary>
    /// Impliments the events.cgi request
    /// </summary>
    public class EventsStreamCommand : Command
    {
        /// <summary>
        /// Id.
        /// </summary>
        public int EventStreamId { get; set; }

        /// <summary>
        /// Heartbeat.
        /// </summary>
        public int Heartbeat { get; set; }

        /// <summary>
        /// Subscribe to custom events.
        /// </summary>
        public int[] SubscribeCustomEvents { get; set; }

        /// <summary>
        /// Subscribe to input pin events.
        /// </summary>
        public int[] SubscribeInputPinEvents { get; set; }

        /// <summary>
        /// Subscribe to motion events.
        /// </summary>
        public int[] SubscribeMotionEvents { get; set; }

        /// <summary>
        /// Subscribe to video input analytics events.
        /// </summary>
        public int[] SubscribeVideoInputAnalyticsEvents { get; set; }

        /// <summary>
        /// Subscribe to video input signals.
        /// </summary>
        public int[] SubscribeVideoSignals { get; set; }

        /// <summary>
        /// Subscribe to serial events.
        /// </summary>
        public int[] SubscribeSerialPortEvents { get; set; }

        /// <summary>
        /// Subscribe to PTZ events.
        /// </summary>
        public int[] SubscribePTZEvents { get; set; }

        /// <summary>
        /// Unsubscribe to custom events.
        /// </summary>
        public int[] UnsubscribeCustomEvents { get; set; }

        /// <summary>
        /// Unsubscribe to input pin events.
        /// </summary>
        public int[] UnsubscribeInputPinEvents { get; set; }

        /// <summary>
        /// Unsubscribe to motion events.
        /// </summary>
        public int[] UnsubscribeMotionEvents { get; set; }

        /// <summary>
        /// Unsubscribe to video input analytics events.
        /// </summary>
        public int[] UnsubscribeVideoInputAnalyticsEvents { get; set; }

        /// <summary>
        /// Unsubscribe to video input signals.
        /// </summary>
        public int[] UnsubscribeVideoSignals { get; set; }

        /// <summary>
        /// Unsubscribe to serial events.
        /// </summary>
        public int[] UnsubscribeSerialPortEvents { get; set; }

        /// <summary>
        /// Unsubscribe to PTZ events.
        /// </summary>
        public int[] UnsubscribePTZEvents { get; set; }

        /// <summary>
        /// Subscribe to storage status events.
        /// </summary>
        public int[] SubscribeStorageStatusEvents { get; set; }

        /// <summary>
        /// Unsubscribe to storage status events.
        /// </summary>
        public int[] UnsubscribeStorageStatusEvents { get; set; }

        /// <summary>
        /// Subscribe to storage state events.
        /// </summary>
        public int[] SubscribeStorageStateEvents { get; set; }

        /// <summary>
        /// Unsubscribe to storage state events.
        /// </summary>
        public int[] UnsubscribeStorageStateEvents { get; set; }

        /// <summary>
        /// Subscribe to temperature alarm events.
        /// </summary>
        public int[] SubscribeTemperatureAlarmEvents { get; set; }

        /// <summary>
        /// Unsubscribe to temperature alarm events.
        /// </summary>
        public int[] UnsubscribeTemperatureAlarmEvents { get; set; }

        /// <summary>
        /// Subscribe to audio alarm events.
        /// </summary>
        public int[] SubscribeAudioAlarmEvents { get; set; }

        /// <summary>
        /// Unsubscribe to audio alarm events.
        /// </summary>
        public int[] UnsubscribeAudioAlarmEvents { get; set; }

        /// <summary>
        /// Subscribe to tampering events.
        /// </summary>
        public int[] SubscribeTamperingEvents { get; set; }

        /// <summary>
        /// Unsubscribe to tampering events.
        /// </summary>
        public int[] UnsubscribeTamperingEvents { get; set; }

        /// <summary>
        /// Initializes a new instance of <see cref="EventsStreamCommand"/>.
        /// </summary>
        /// <param name="context">The calling context.</param>
        public EventsStreamCommand(HttpContext context)
            :
            base(context)
        {
            EventStreamId = Heartbeat = -1;
            UnsubscribeVideoSignals = SubscribeVideoSignals = null;
            UnsubscribeMotionEvents = SubscribeMotionEvents = null;
            UnsubscribeInputPinEvents = SubscribeInputPinEvents = null;
            UnsubscribeVideoInputAnalyticsEvents = SubscribeVideoInputAnalyticsEvents = null;
            UnsubscribeCustomEvents = SubscribeCustomEvents = null;
            UnsubscribeSerialPortEvents = SubscribeSerialPortEvents = null;
            UnsubscribePTZEvents = SubscribePTZEvents = null;
            UnsubscribeStorageStatusEvents = SubscribeStorageStatusEvents = null;
            UnsubscribeStorageStateEvents = SubscribeStorageStateEvents = null;
        }
    }
}
