/*
 * Serves events.cgi by turning query parameters into an EventStreamCommand, passing it to the unit
 * and pushing the returned event stream back as multipart text. Recognised keys are Id, Heartbeat
 * and InputPin:<pins> with the value on or off. Requests that name no stream and change no pin
 * subscription get 400, as do commands for which the unit returns no stream.
 */
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Commands;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Streaming;
using Lantedor.LicensePlateManagement.Sharp.Common.Streaming;
using System.Web.Http;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Areas.V1.Controllers.Api.DaldeNia
{
    [Authorize]
    [Route("events.cgi")]
    public class EventsController : ApiController
    {
        private readonly IUnit m_unit;

        public EventsController(IUnit unit)
        {
            m_unit = unit;
        }

        public IHttpActionResult Get(CancellationToken requestAborted)
        {
            Request.TraceRequest();

            EventStreamCommand command = CreateCommand(Request.GetQueryNameValuePairs());
            // Since && binds tighter than ||, this rejects a null command or one with Id -1 and
            // neither pin list; for example ?Heartbeat=10 alone returns 400.
            if (command == null || command.EventStreamId == -1 && command.SubscribeInputPinEvents == null && command.UnsubscribeInputPinEvents == null)
            {
                return BadRequest();
            }

            IEventStream eventStream = m_unit.HandleCommand(command);
            if (eventStream == null)
            {
                return BadRequest();
            }

            // The interpolation yields "multipart/text; boundary=event".
            string contentType = $"multipart/text; boundary={"event"}";

            // The stream's OnStreamAvailable callback is given to PushStreamResult together with
            // requestAborted, tying the push to the client connection.
            return new PushStreamResult(eventStream.OnStreamAvailable, contentType, requestAborted);
        }

        private static EventStreamCommand CreateCommand(IEnumerable<KeyValuePair<string, string>> nameValuePairs)
        {
            // -1 means absent or unparsable, so Id=abc gives the same result as sending no Id.
            int eventId = -1;
            int heartBeat = -1;

            int[] subscribeEntities = null;
            int[] unsubscribeEntities = null;

            // Repeated keys overwrite earlier ones, so Id=1&Id=2 yields 2; each InputPin key also
            // resets both pin arrays, so InputPin:1=on&InputPin:2=off yields no subscribe list and
            // an unsubscribe list of [2].
            foreach (KeyValuePair<string, string> pair in nameValuePairs)
            {
                switch (pair.Key)
                {
                    case "Id":
                        if (!int.TryParse(pair.Value, out int id))
                        {
                            id = -1;
                        }
                        eventId = id;
                        break;
                    case "Heartbeat":
                        if (!int.TryParse(pair.Value, out int hb))
                        {
                            hb = -1;
                        }
                        heartBeat = hb;
                        break;
                    default:
                        // Key matching is case-sensitive, so only the exact prefix "InputPin"
                        // before the first colon is recognised.
                        string[] param = pair.Key.Split(':');
                        if (param[0] == "InputPin")
                        {
                            UnserializeEventStreamSingleParam(pair, out subscribeEntities, out unsubscribeEntities);
                        }
                        break;
                }
            }
            return new EventStreamCommand
            {
                EventStreamId = eventId,
                Heartbeat = heartBeat,
                SubscribeInputPinEvents = subscribeEntities,
                UnsubscribeInputPinEvents = unsubscribeEntities
            };
        }

        private static void UnserializeEventStreamSingleParam(KeyValuePair<string, string> pair,
            out int[] subscribeEntities, out int[] unsubscribeEntities)
        {
            subscribeEntities = null;
            unsubscribeEntities = null;

            // Only the text between the first and second colon names the pins; a key with no colon
            // makes param[1] throw IndexOutOfRangeException.
            string[] param = pair.Key.Split(':');
            // if all pins
            int[] pinNumbers;
            if (param[1] == "all")
            {
                // A single -1 stands for every pin.
                pinNumbers = new int[1] { -1 };
            }
            else
            {
                // else the listed pins
                string[] arrParams = param[1].Split(',');
                pinNumbers = new int[arrParams.Length];
                for (int i = 0; i < arrParams.Length; i++)
                {
                    // "InputPin:1,3" gives [1, 3]; a non-numeric entry such as "1,x" makes
                    // int.Parse throw FormatException.
                    pinNumbers[i] = int.Parse(arrParams[i]);
                }

            }

            // Any value other than exactly "on" or "off" leaves both arrays null, yet still clears
            // what an earlier InputPin key set.
            switch (pair.Value)
            {
                case "on":
                    subscribeEntities = pinNumbers;
                    break;
                case "off":
                    unsubscribeEntities = pinNumbers;
                    break;
                default:
                    break;
            }
        }
    }
}
