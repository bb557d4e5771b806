/*
 * One event stream opened through /api/events.cgi. Start takes the HTTP connection over, answers
 * 200 and writes the stream's id; from then on each unit event of a subscribed type and entity is
 * written as <Events EventStreamId="id"> holding the event's XML, each message ending with an empty
 * line. With a heartbeat (seconds) an empty <Events> message is written at that interval. A failed
 * write ends the stream and raises StreamingStopped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml;
using Lantedor.Net.Streaming.CommunicationChannel;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;

namespace Lantedor.UnitSimulator.Entity
{
    public class EventStream : IDisposable
    {
        public enum EventType
        {
            VIDEOSIGNAL,
            MOTIONEVENT,
            INPUTPIN,
            VIDEOINPUTANALYTICS,
            CUSTOMEVENT,
            SERIALPORTEVENT,
            PTZEVENT,
            STORAGESTATUS,
            STORAGESTATE,
            TEMPERATUREALARM,
            AUDIOALARM,
            TAMPERING
        }

        private readonly Dictionary<EventType, HashSet<int>> m_subscriptions = new Dictionary<EventType, HashSet<int>>();
        private readonly object m_lock = new object();
        private readonly Unit m_unit;
        private readonly Logger m_logger;
        private ICommunicationChannel m_channel;
        private Timer m_heartbeatTimer;
        private bool m_stopped;

        public EventStream(int id, Unit unit, Logger logger)
        {
            Id = id;
            m_unit = unit;
            m_logger = logger;
        }

        public int Id { get; private set; }

        public event EventHandler<EventsStreamStoppedArgument> StreamingStopped;

        public event EventHandler<LogArgument> LogEvent;

        public void Subscribe(int[] entities, EventType type)
        {
            lock (m_lock)
            {
                HashSet<int> set;
                if (!m_subscriptions.TryGetValue(type, out set))
                {
                    m_subscriptions[type] = set = new HashSet<int>();
                }
                set.UnionWith(entities);
            }
        }

        public void Unsubscribe(int[] entities, EventType type)
        {
            lock (m_lock)
            {
                HashSet<int> set;
                if (m_subscriptions.TryGetValue(type, out set))
                {
                    set.ExceptWith(entities);
                }
            }
        }

        public bool IsSubscribed(EventType type, int entityNbr)
        {
            lock (m_lock)
            {
                HashSet<int> set;
                // -1 stands for every entity of the type ("InputPin=on" without entity numbers).
                return m_subscriptions.TryGetValue(type, out set) && (set.Contains(entityNbr) || set.Contains(-1));
            }
        }

        public void Start(HttpContext context, int heartbeat)
        {
            var response = new HttpResponse(HttpResponseStatusCodes.OK);
            response.Header.AddHeaderField("Server", "Lantedor Server");
            response.Header.AddHeaderField("Content-Type", "text/xml");
            response.Header.AddHeaderField("Cache-Control", "no-store");
            lock (m_lock)
            {
                m_channel = context.Hijack();
                if (!Write(response.ToByteArray()) || !Write(Encoding.UTF8.GetBytes(BuildMessage(null))))
                {
                    return;
                }
                if (heartbeat > 0)
                {
                    m_heartbeatTimer = new Timer(_ => SendMessage(null), null, heartbeat * 1000, heartbeat * 1000);
                }
            }
            Log("Event stream " + Id + " started", LogArgumentSeverity.Debug);
        }

        /// <summary>Writes the event when this stream subscribed to its type and entity.</summary>
        public void Send(EventType type, int entityNbr, IUnitEvent unitEvent)
        {
            if (IsSubscribed(type, entityNbr))
            {
                SendMessage(unitEvent);
            }
        }

        private void SendMessage(IUnitEvent unitEvent)
        {
            lock (m_lock)
            {
                if (m_channel != null && !m_stopped)
                {
                    Write(Encoding.UTF8.GetBytes(BuildMessage(unitEvent)));
                }
            }
        }

        private string BuildMessage(IUnitEvent unitEvent)
        {
            var doc = new XmlDocument();
            XmlElement events = doc.CreateElement("Events");
            events.SetAttribute("EventStreamId", Id.ToString());
            doc.AppendChild(events);
            if (unitEvent != null)
            {
                events.AppendChild(unitEvent.GetXmlEventDescription(doc));
            }
            return doc.OuterXml + SimulatorHelper.CRLF + SimulatorHelper.CRLF;
        }

        private bool Write(byte[] data)
        {
            try
            {
                m_channel.Send(data);
                return true;
            }
            catch (Exception ex)
            {
                Log("Event stream " + Id + " stopped: " + ex.Message, LogArgumentSeverity.Debug);
                Stop();
                return false;
            }
        }

        private void Stop()
        {
            if (m_stopped)
            {
                return;
            }
            m_stopped = true;
            if (m_heartbeatTimer != null)
            {
                m_heartbeatTimer.Dispose();
            }
            ThreadPool.QueueUserWorkItem(_ => StreamingStopped?.Invoke(this, new EventsStreamStoppedArgument(Id)));
        }

        private void Log(string text, LogArgumentSeverity severity)
        {
            LogEvent?.Invoke(this, new LogArgument(text, severity));
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                m_stopped = true;
                if (m_heartbeatTimer != null)
                {
                    m_heartbeatTimer.Dispose();
                    m_heartbeatTimer = null;
                }
                if (m_channel != null)
                {
                    m_channel.Close();
                    m_channel = null;
                }
            }
        }
    }
}
