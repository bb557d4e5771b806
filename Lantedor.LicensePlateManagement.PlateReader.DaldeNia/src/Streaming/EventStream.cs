using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Events;
using Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Subscriptions;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Commands;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Streaming;

namespace Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Streaming
{
    /// <summary>
    /// Sends the events of the subscribed input pins to a client, one "Events" XML document a line,
    /// with an empty document as heartbeat when nothing happened for the heartbeat period.
    /// </summary>
    internal class EventStream : IEventStream
    {
        private static readonly TimeSpan DefaultHeartbeat = TimeSpan.FromSeconds(10);

        private readonly IList<IInputPin> m_inputPins;
        private readonly Action m_closed;
        private readonly BlockingCollection<IUnitEvent> m_events = new BlockingCollection<IUnitEvent>();
        private readonly Dictionary<int, InputPinSubscription> m_subscriptions = new Dictionary<int, InputPinSubscription>();
        private TimeSpan m_heartbeat = DefaultHeartbeat;

        public EventStream(int id, IList<IInputPin> inputPins, Action closed)
        {
            Id = id;
            m_inputPins = inputPins;
            m_closed = closed;
        }

        public int Id { get; }

        public void Apply(EventStreamCommand command)
        {
            if (command.Heartbeat > 0)
            {
                m_heartbeat = TimeSpan.FromSeconds(command.Heartbeat);
            }

            lock (m_subscriptions)
            {
                foreach (var inputPin in m_inputPins.Where(p => command.SubscribeInputPinEvents?.Contains(p.EntityNbr) == true && !m_subscriptions.ContainsKey(p.EntityNbr)))
                {
                    var subscription = new InputPinSubscription { EventSender = inputPin, EventHandler = OnInputPinStateChanged };
                    inputPin.InputPinStateChanged += subscription.EventHandler;
                    m_subscriptions.Add(inputPin.EntityNbr, subscription);
                }

                foreach (int entityNbr in command.UnsubscribeInputPinEvents ?? new int[0])
                {
                    Unsubscribe(entityNbr);
                }
            }
        }

        public void OnStreamAvailable(Stream outputStream, CancellationToken requestAborted)
        {
            try
            {
                while (!requestAborted.IsCancellationRequested)
                {
                    var events = new List<IUnitEvent>();
                    if (m_events.TryTake(out IUnitEvent unitEvent, (int)m_heartbeat.TotalMilliseconds, requestAborted))
                    {
                        events.Add(unitEvent);
                        while (m_events.TryTake(out unitEvent))
                        {
                            events.Add(unitEvent);
                        }
                    }

                    byte[] message = Encoding.UTF8.GetBytes(Describe(events) + "\r\n");
                    outputStream.Write(message, 0, message.Length);
                    outputStream.Flush();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (IOException)
            {
                // The client went away.
            }
            finally
            {
                lock (m_subscriptions)
                {
                    foreach (int entityNbr in m_subscriptions.Keys.ToList())
                    {
                        Unsubscribe(entityNbr);
                    }
                }

                m_closed();
            }
        }

        private string Describe(IEnumerable<IUnitEvent> events)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("Events");
            root.SetAttribute("EventStreamId", Id.ToString(CultureInfo.InvariantCulture));
            doc.AppendChild(root);
            foreach (var unitEvent in events)
            {
                root.AppendChild(unitEvent.Describe(doc));
            }

            return doc.OuterXml;
        }

        private void OnInputPinStateChanged(IInputPin inputPin, InputPinState state)
        {
            m_events.Add(new InputPinEvent(inputPin.EntityNbr, state));
        }

        private void Unsubscribe(int entityNbr)
        {
            if (m_subscriptions.TryGetValue(entityNbr, out InputPinSubscription subscription))
            {
                subscription.EventSender.InputPinStateChanged -= subscription.EventHandler;
                m_subscriptions.Remove(entityNbr);
            }
        }
    }
}
