/*
 * Keeps the set of event streams that HTTP clients open and routes each events-stream command to
 * one of them. A command with id -1 creates a stream with the next id, applies its subscribe and
 * unsubscribe lists and starts it on the command's HTTP context. Any other id changes the
 * subscriptions of a stream already tracked, and an unknown id gets a Bad Request. Each stream is
 * hooked so that its log messages are re-raised through LogEvent, and when it stops it is removed
 * from the list, unhooked and disposed. Every change to the list locks on the list itself.
 */
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Commands;
using System;
using System.Collections.Generic;

namespace Lantedor.UnitSimulator.Entity
{
    public class EventStreamHandler : IDisposable
    {
        /// <summary>
        /// Counter for stream ids. NewEventStream increments it before use, so the first stream
        /// gets 1001 and later ones 1002, 1003 and so on; this class only ever increments it.
        /// </summary>
        protected int nextEventStreamId = 1000;
        /// <summary>
        /// Streams currently tracked; the list also serves as the lock object for every change made
        /// to it.
        /// </summary>
        protected List<EventStream> m_EventStreams;

        protected Unit m_unit;
        protected UnitXMLConfig m_unitXmlConfig;

        /// <summary>
        /// Returns the live list, not a copy, so code that walks it should lock on it as the
        /// handler does.
        /// </summary>
        public List<EventStream> EventStreams
        {
            get { return m_EventStreams; }
        }

        public event EventHandler<LogArgument> LogEvent;

        private bool m_isDisposed;
        private Logger m_logger;

        public EventStreamHandler(Unit unit, Logger logger)
        {
            m_unit = unit;
            m_logger = logger;
            m_EventStreams = new List<EventStream>();
            m_unitXmlConfig = unit.XMLConfig;
        }

        public void Dispose()
        {
            Dispose(isDisposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With isDisposing true, every tracked stream is unhooked, disposed and dropped from the
        /// list. When called from the finalizer only the flag is set and the streams are not
        /// touched. The flag makes repeated calls do nothing.
        /// </summary>
        protected void Dispose(bool isDisposing)
        {
            if (!m_isDisposed)
            {
                if (isDisposing)
                {
                    m_isDisposed = true;
                    try
                    {
                        lock (m_EventStreams)
                        {
                            foreach (var eventStream in m_EventStreams)
                            {
                                // Each stream has its own catch so that one stream failing does
                                // not stop the rest from being disposed.
                                try
                                {
                                    // The handlers are removed before Dispose so that a
                                    // StreamingStopped raised during disposal cannot reach
                                    // OnEventStreamStopped and remove items from the list while
                                    // this loop walks it.
                                    eventStream.StreamingStopped -= OnEventStreamStopped;
                                    eventStream.LogEvent -= OnEventToLog;
                                    eventStream.Dispose();
                                }
                                catch { }
                            }
                            m_EventStreams.Clear();
                        }
                    }
                    catch (Exception)
                    {

                    }
                }

                m_isDisposed = true;
            }
        }

        ~EventStreamHandler()
        {
            Dispose(isDisposing: false);
        }

        /// <summary>
        /// Handles one events-stream command. Example: id -1 with motion subscribe [1] creates
        /// stream 1001, subscribes it to motion 1 and starts it. A later command with id 1001 and
        /// motion unsubscribe [1] only changes that stream, and nothing else is done with its
        /// context here.
        /// </summary>
        public void OnEventsStreamCommand(EventsStreamCommand command)
        {
            EventStream eventStream;
            CreateOrModifyEventStream(command.EventStreamId, out eventStream,
                    command.SubscribeVideoSignals, command.UnsubscribeVideoSignals,
                    command.SubscribeMotionEvents, command.UnsubscribeMotionEvents,
                    command.SubscribeInputPinEvents, command.UnsubscribeInputPinEvents,
                    command.SubscribeVideoInputAnalyticsEvents, command.UnsubscribeVideoInputAnalyticsEvents,
                    command.SubscribeCustomEvents, command.UnsubscribeCustomEvents,
                    command.SubscribeSerialPortEvents, command.UnsubscribeSerialPortEvents,
                    command.SubscribePTZEvents, command.UnsubscribePTZEvents,
                    command.SubscribeStorageStatusEvents, command.UnsubscribeStorageStatusEvents,
                    command.SubscribeStorageStateEvents, command.UnsubscribeStorageStateEvents,
                    command.SubscribeTemperatureAlarmEvents, command.UnsubscribeTemperatureAlarmEvents,
                    command.SubscribeAudioAlarmEvents, command.UnsubscribeAudioAlarmEvents,
                    command.SubscribeTamperingEvents, command.UnsubscribeTamperingEvents);

            // Null means the id matched no tracked stream, for example one that has already
            // stopped. The client gets 400 and the connection is closed.
            if (eventStream == null)
            {
                command.Context.Response.Status = HttpResponseStatusCodes.BadRequest;
                command.Context.Close();
                return;
            }
            // Only a newly created stream is started, with the command's Heartbeat passed on as
            // given.
            if (command.EventStreamId == -1)
            {
                eventStream.Start(command.Context, command.Heartbeat);
            }
        }

        /// <summary>
        /// Runs when a stream reports that it has stopped and looks it up by id under the list
        /// lock. If it is already gone, as after Stop or Dispose, nothing happens. Otherwise it is
        /// removed, unhooked so that it holds no reference back to this handler, and disposed.
        /// </summary>
        private void OnEventStreamStopped(object sender, EventsStreamStoppedArgument arg)
        {
            lock (m_EventStreams)
            {
                var es = GetEventStream(arg.EventStreamId);
                if (es != null)
                {
                    m_EventStreams.Remove(es);
                    es.StreamingStopped -= OnEventStreamStopped;
                    es.LogEvent -= OnEventToLog;
                    es.Dispose();
                }
            }
        }

        /// <summary>
        /// Re-raises a stream's log message with the original sender kept. When nobody subscribes,
        /// the message is dropped.
        /// </summary>
        private void OnEventToLog(object from, LogArgument args)
        {
            if (LogEvent != null)
            {
                LogEvent.Invoke(from, args);
            }
        }


        /// <summary>
        /// Forgets all streams without unhooking or disposing them. When one of them later stops,
        /// OnEventStreamStopped no longer finds it and does nothing.
        /// </summary>
        public void Stop()
        {
            try
            {
                lock (m_EventStreams)
                {
                    m_EventStreams.Clear();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Uses a new stream for id -1 and otherwise the tracked stream with that id, returning
        /// null through eventStream if there is none. A null array leaves that event type
        /// untouched. For each type the subscribe list is applied before the unsubscribe list, so
        /// an id named in both has its unsubscribe applied last.
        /// </summary>
        private void CreateOrModifyEventStream(
                int eventStreamId, out EventStream eventStream,
                int[] subscribeVideoSignals, int[] unsubscribeVideoSignals,
                int[] subscribeMotionEvents, int[] unsubscribeMotionEvents,
                int[] subscribeInputPinEvents, int[] unsubscribeInputPinEvents,
                int[] subscribeVideoInputAnalyticsEvents, int[] unsubscribeVideoInputAnalyticsEvents,
                int[] subscribeCustomEvents, int[] unsubscribeCustomEvents,
                int[] subscribeSerialPortEvents, int[] unsubscribeSerialPortEvents,
                int[] subscribePTZEvents, int[] unsubscribePTZEvents,
                int[] subscribeStorageStatusEvents, int[] unsubscribeStorageStatusEvents,
                int[] subscribeStorageStateEvents, int[] unsubscribeStorageStateEvents,
                int[] subscribeTemperatureAlarmEvents, int[] unsubscribeTemperatureAlarmEvents,
                int[] subscribeAudioAlarmEvents, int[] unsubscribeAudioAlarmEvents,
                int[] subscribeTamperingEvents, int[] unsubscribeTamperingEvents)
        {
            lock (m_EventStreams)
            {
                eventStream = eventStreamId == -1 ? NewEventStream() : GetEventStream(eventStreamId);
            }
            if (eventStream == null)
                return;

            //Subscribes
            if (subscribeVideoSignals != null)
                eventStream.Subscribe(subscribeVideoSignals, EventStream.EventType.VIDEOSIGNAL);

            //Unsubscribes
            if (unsubscribeVideoSignals != null)
                eventStream.Unsubscribe(unsubscribeVideoSignals, EventStream.EventType.VIDEOSIGNAL);

            //Subscribes
            if (subscribeTemperatureAlarmEvents != null)
                eventStream.Subscribe(subscribeTemperatureAlarmEvents, EventStream.EventType.TEMPERATUREALARM);

            //Unsubscribes
            if (unsubscribeTemperatureAlarmEvents != null)
                eventStream.Unsubscribe(unsubscribeTemperatureAlarmEvents, EventStream.EventType.TEMPERATUREALARM);

            //Subscribes
            if (subscribeAudioAlarmEvents != null)
                eventStream.Subscribe(subscribeAudioAlarmEvents, EventStream.EventType.AUDIOALARM);

            //Unsubscribes
            if (unsubscribeAudioAlarmEvents != null)
                eventStream.Unsubscribe(unsubscribeAudioAlarmEvents, EventStream.EventType.AUDIOALARM);

            //Subscribes
            if (subscribeTamperingEvents != null)
                eventStream.Subscribe(subscribeTamperingEvents, EventStream.EventType.TAMPERING);

            //Unsubscribes
            if (unsubscribeTamperingEvents != null)
                eventStream.Unsubscribe(unsubscribeTamperingEvents, EventStream.EventType.TAMPERING);

            //Subscribes
            if (subscribeMotionEvents != null)
                eventStream.Subscribe(subscribeMotionEvents, EventStream.EventType.MOTIONEVENT);

            //Unsubscribes
            if (unsubscribeMotionEvents != null)
                eventStream.Unsubscribe(unsubscribeMotionEvents, EventStream.EventType.MOTIONEVENT);

            //Subscribes
            if (subscribeInputPinEvents != null)
                eventStream.Subscribe(subscribeInputPinEvents, EventStream.EventType.INPUTPIN);

            //Unsubscribes
            if (unsubscribeInputPinEvents != null)
                eventStream.Unsubscribe(unsubscribeInputPinEvents, EventStream.EventType.INPUTPIN);

            //Subscribes
            if (subscribeVideoInputAnalyticsEvents != null)
                eventStream.Subscribe(subscribeVideoInputAnalyticsEvents, EventStream.EventType.VIDEOINPUTANALYTICS);

            //Unsubscribes
            if (unsubscribeVideoInputAnalyticsEvents != null)
                eventStream.Unsubscribe(unsubscribeVideoInputAnalyticsEvents, EventStream.EventType.VIDEOINPUTANALYTICS);

            //Subscribes
            if (subscribeCustomEvents != null)
                eventStream.Subscribe(subscribeCustomEvents, EventStream.EventType.CUSTOMEVENT);

            //Unsubscribes
            if (unsubscribeCustomEvents != null)
                eventStream.Unsubscribe(unsubscribeCustomEvents, EventStream.EventType.CUSTOMEVENT);

            //Subscribes
            if (subscribeSerialPortEvents != null)
                eventStream.Subscribe(subscribeSerialPortEvents, EventStream.EventType.SERIALPORTEVENT);

            //Unsubscribes
            if (unsubscribeSerialPortEvents != null)
                eventStream.Unsubscribe(unsubscribeSerialPortEvents, EventStream.EventType.SERIALPORTEVENT);

            //Subscribes
            if (subscribePTZEvents != null)
                eventStream.Subscribe(subscribePTZEvents, EventStream.EventType.PTZEVENT);

            //Unsubscribes
            if (unsubscribePTZEvents != null)
                eventStream.Unsubscribe(unsubscribePTZEvents, EventStream.EventType.PTZEVENT);

            //Subscribes
            if (subscribeStorageStatusEvents != null)
                eventStream.Subscribe(subscribeStorageStatusEvents, EventStream.EventType.STORAGESTATUS);

            //Unsubscribes
            if (unsubscribeStorageStatusEvents != null)
                eventStream.Unsubscribe(unsubscribeStorageStatusEvents, EventStream.EventType.STORAGESTATUS);

            //Subscribes
            if (subscribeStorageStateEvents != null)
                eventStream.Subscribe(subscribeStorageStateEvents, EventStream.EventType.STORAGESTATE);

            //Unsubscribes
            if (unsubscribeStorageStateEvents != null)
                eventStream.Unsubscribe(unsubscribeStorageStateEvents, EventStream.EventType.STORAGESTATE);
        }

        /// <summary>
        /// Linear search that returns null when no id matches. It takes no lock itself, and
        /// OnEventStreamStopped calls it while holding the list lock.
        /// </summary>
        private EventStream GetEventStream(int esId)
        {
            return m_EventStreams.Find(delegate (EventStream es)
                {
                    return es.Id == esId;
                });
        }

        /// <summary>
        /// Increments the id, then builds the stream with its own Logger named EventStream built
        /// from the handler's logger, hooks both handlers and tracks it. All of this happens under
        /// the lock, so concurrent callers cannot get the same id.
        /// </summary>
        private EventStream NewEventStream()
        {
            lock (m_EventStreams)
            {
                nextEventStreamId++;
                var eventStream = new EventStream(nextEventStreamId, m_unit, new Logger("EventStream", m_logger));
                eventStream.StreamingStopped += OnEventStreamStopped;
                eventStream.LogEvent += OnEventToLog;
                m_EventStreams.Add(eventStream);
                return eventStream;
            }
        }


    }
}
