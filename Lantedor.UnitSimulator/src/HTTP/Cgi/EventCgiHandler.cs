/*
 * Parses an event-stream request's query string into per-category subscribe and unsubscribe lists
 * of entity numbers and passes them on as one EventsStreamCommand. HandleRequest calls
 * UnserializeEventStreamParameters, which walks the &-separated pairs. The id and Heartbeat pairs
 * are read as integers. Any other key is split at ':' and routed by its prefix to
 * MergeEventStreamSingleParam, which parses that pair through UnserializeEventStreamSingleParam
 * and appends the result to the running arrays with MergeEntities. Because of this merge, the same
 * category may appear several times in one query. The command is raised only after every pair has
 * been read.
 */
using System.Linq;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Utilities;

namespace Lantedor.UnitSimulator.Http.Cgi
{
    [Cgi("/api/events.cgi")]
    public class EventCgiHandler : CgiBase
    {
        public EventCgiHandler(ICommandHandler commandHandler)
            : base(commandHandler)
        {
        }

        #region Implementation of ICgiHandler

        /// <summary>
        /// Parsing finishes before the command exists, so a malformed id, Heartbeat or entity
        /// number throws out of this method from int.Parse and no command is raised. Categories
        /// never named in the query stay null, and id and Heartbeat default to -1.
        /// </summary>
        public override void HandleRequest(HttpContext context)
        {
            int eventStreamId, heartbeat;
            int[] subscribeVideoSignals, unsubscribeVideoSignals;
            int[] subscribeMotionEvents, unsubscribeMotionEvents;
            int[] subscribeInputPinEvents, unsubscribeInputPinEvents;
            int[] subscribeVideoInputAnalyticsEvents, unsubscribeVideoInputAnalyticsEvents;
            int[] subscribeCustomEvents, unsubscribeCustomEvents;
            int[] subscribeSerialPortEvents, unsubscribeSerialPortEvents;
            int[] subscribePTZEvents, unsubscribePTZEvents;
            int[] subscribeStorageStatusEvent, unsubscribeStorageStatusEvent;
            int[] subscribeStorageStateEvent, unsubscribeStorageStateEvent;
            int[] subscribeTemperatureAlarmEvents, unsubscribeTemperatureAlarmEvents;
            int[] subscribeAudioAlarmEvents, unsubscribeAudioAlarmEvents;
            int[] subscribeTamperingEvents, unsubscribeTamperingEvents;

            // Each category has its own subscribe and unsubscribe pair. Both lists can be filled
            // at once when one query switches some entities on and others off.
            UnserializeEventStreamParameters(
                context.Request.Url,
                out eventStreamId,
                out heartbeat,
                out subscribeVideoSignals,
                out unsubscribeVideoSignals,
                out subscribeMotionEvents,
                out unsubscribeMotionEvents,
                out subscribeInputPinEvents,
                out unsubscribeInputPinEvents,
                out subscribeVideoInputAnalyticsEvents,
                out unsubscribeVideoInputAnalyticsEvents,
                out subscribeCustomEvents,
                out unsubscribeCustomEvents,
                out subscribeSerialPortEvents,
                out unsubscribeSerialPortEvents,
                out subscribePTZEvents,
                out unsubscribePTZEvents,
                out subscribeStorageStatusEvent,
                out unsubscribeStorageStatusEvent,
                out subscribeStorageStateEvent,
                out unsubscribeStorageStateEvent,
                out subscribeTemperatureAlarmEvents,
                out unsubscribeTemperatureAlarmEvents,
                out subscribeAudioAlarmEvents,
                out unsubscribeAudioAlarmEvents,
                out subscribeTamperingEvents,
                out unsubscribeTamperingEvents);

            //
            // Create the According command
            //
            var command = new EventsStreamCommand(context);

            // -1 here means the query carried no id pair.
            command.EventStreamId = eventStreamId;

            // -1 likewise marks a missing Heartbeat pair.
            command.Heartbeat = heartbeat;

            // A null list means the category was not named in the query; a list holding only -1
            // stands for all entities of that category.
            command.SubscribeVideoSignals = subscribeVideoSignals;
            command.UnsubscribeVideoSignals = unsubscribeVideoSignals;

            command.SubscribeMotionEvents = subscribeMotionEvents;
            command.UnsubscribeMotionEvents = unsubscribeMotionEvents;

            command.SubscribeInputPinEvents = subscribeInputPinEvents;
            command.UnsubscribeInputPinEvents = unsubscribeInputPinEvents;

            command.SubscribeVideoInputAnalyticsEvents = subscribeVideoInputAnalyticsEvents;
            command.UnsubscribeVideoInputAnalyticsEvents = unsubscribeVideoInputAnalyticsEvents;

            command.SubscribeCustomEvents = subscribeCustomEvents;
            command.UnsubscribeCustomEvents = unsubscribeCustomEvents;

            command.SubscribeSerialPortEvents = subscribeSerialPortEvents;
            command.UnsubscribeSerialPortEvents = unsubscribeSerialPortEvents;

            command.SubscribePTZEvents = subscribePTZEvents;
            command.UnsubscribePTZEvents = unsubscribePTZEvents;

            command.SubscribeTemperatureAlarmEvents = subscribeTemperatureAlarmEvents;
            command.UnsubscribeTemperatureAlarmEvents = unsubscribeTemperatureAlarmEvents;

            command.SubscribeTamperingEvents = subscribeTamperingEvents;
            command.UnsubscribeTamperingEvents = unsubscribeTamperingEvents;

            command.SubscribeAudioAlarmEvents = subscribeAudioAlarmEvents;
            command.UnsubscribeAudioAlarmEvents = unsubscribeAudioAlarmEvents;

            command.SubscribeStorageStatusEvents = subscribeStorageStatusEvent;
            command.UnsubscribeStorageStatusEvents = unsubscribeStorageStatusEvent;

            command.SubscribeStorageStateEvents = subscribeStorageStateEvent;
            command.UnsubscribeStorageStateEvents = unsubscribeStorageStateEvent;

            RaiseCommandReceived(command);
        }
        #endregion

        #region Private Helpers

        /// <summary>
        /// Every out value is reset first, so a category absent from the query reads as null and
        /// the two scalars read as -1. Keys are matched by exact, case-sensitive text, and a key
        /// that matches no case, such as an unknown prefix, is skipped without error.
        /// </summary>
        private void UnserializeEventStreamParameters(
            HttpUrl url,
            out int eventStreamId,
            out int heartbeat,
            out int[] subscribeVideoSignals,
            out int[] unsubscribeVideoSignals,
            out int[] subscribeMotionEvents,
            out int[] unsubscribeMotionEvents,
            out int[] subscribeInputPinEvents,
            out int[] unsubscribeInputPinEvents,
            out int[] subscribeVideoInputAnalyticsEvents,
            out int[] unsubscribeVideoInputAnalyticsEvents,
            out int[] subscribeCustomEvents,
            out int[] unsubscribeCustomEvents,
            out int[] subscribeSerialPortEvents,
            out int[] unsubscribeSerialPortEvents,
            out int[] subscribePTZEvents,
            out int[] unsubscribePTZEvents,
            out int[] subscribeStorageStatusEvent,
            out int[] unsubscribeStorageStatusEvent,
            out int[] subscribeStorageStateEvent,
            out int[] unsubscribeStorageStateEvent,
            out int[] subscribeTemperatureAlarmEvents,
            out int[] unsubscribeTemperatureAlarmEvents,
            out int[] subscribeAudioAlarmEvents,
            out int[] unsubscribeAudioAlarmEvents,
            out int[] subscribeTamperingEvents,
            out int[] unsubscribeTamperingEvents)
        {
            //
            // Parameters initialization
            //
            eventStreamId = heartbeat = -1;
            subscribePTZEvents = unsubscribePTZEvents = subscribeVideoSignals = unsubscribeVideoSignals = null;
            subscribeMotionEvents = unsubscribeMotionEvents = subscribeVideoSignals = unsubscribeVideoSignals = null;
            subscribeInputPinEvents = unsubscribeInputPinEvents = subscribeInputPinEvents = unsubscribeInputPinEvents = null;
            subscribeVideoInputAnalyticsEvents = unsubscribeVideoInputAnalyticsEvents = subscribeVideoInputAnalyticsEvents = unsubscribeVideoInputAnalyticsEvents = null;
            subscribeCustomEvents = unsubscribeCustomEvents = subscribeCustomEvents = unsubscribeCustomEvents = null;
            subscribeSerialPortEvents = unsubscribeSerialPortEvents = subscribeSerialPortEvents = unsubscribeSerialPortEvents = null;
            unsubscribeTemperatureAlarmEvents = subscribeTemperatureAlarmEvents = unsubscribeTemperatureAlarmEvents = unsubscribeTemperatureAlarmEvents = null;
            unsubscribeAudioAlarmEvents = subscribeAudioAlarmEvents = unsubscribeAudioAlarmEvents = unsubscribeAudioAlarmEvents = null;
            unsubscribeTamperingEvents = subscribeTamperingEvents = unsubscribeTamperingEvents = unsubscribeTamperingEvents = null;
            subscribeStorageStatusEvent = unsubscribeStorageStatusEvent = subscribeStorageStatusEvent = unsubscribeStorageStatusEvent = null;
            subscribeStorageStateEvent = unsubscribeStorageStateEvent = subscribeStorageStateEvent = unsubscribeStorageStateEvent = null;
            // The leading '?' is dropped before the query is split on '&'.
            string query = url.Query.Substring(1);
            var paramList = new ParameterPairList(query, "&");
            foreach (ParameterPair cgiParam in paramList)
                switch (cgiParam.Parameter)
                {
                    // This is an exact match only, so a key such as id:2 falls to the default
                    // branch, where its prefix id matches nothing and the pair is ignored.
                    case "id":
                        // int.Parse throws on a non-numeric value, and nothing in this method
                        // catches it.
                        eventStreamId = int.Parse(cgiParam.Value);
                        break;

                    case "Heartbeat":
                        heartbeat = int.Parse(cgiParam.Value);
                        break;

                    default:
                        // Only the text before the first ':' selects the category. The full key,
                        // suffix included, is passed on so that the entity list can be read from
                        // it.
                        string[] param = cgiParam.Parameter.Split(':');
                        switch (param[0])
                        {
                            // Example: VideoSignal:1,2=on followed by VideoSignal:3=off leaves
                            // subscribe [1,2] and unsubscribe [3], because the null side of each
                            // pair leaves the other list untouched when merged.
                            case "VideoSignal":
                                MergeEventStreamSingleParam(cgiParam, ref subscribeVideoSignals, ref unsubscribeVideoSignals);
                                break;

                            case "TemperatureAlarm":
                                MergeEventStreamSingleParam(cgiParam, ref subscribeTemperatureAlarmEvents, ref unsubscribeTemperatureAlarmEvents);
                                break;

                            case "AudioAlarm":
                                MergeEventStreamSingleParam(cgiParam, ref subscribeAudioAlarmEvents, ref unsubscribeAudioAlarmEvents);
                                break;

                            case "Tampering":
                                MergeEventStreamSingleParam(cgiParam, ref subscribeTamperingEvents, ref unsubscribeTamperingEvents);
                                break;

                            case "InputPin":
                                MergeEventStreamSingleParam(cgiParam, ref subscribeInputPinEvents, ref unsubscribeInputPinEvents);
                                break;

                            case "MotionEvent":
                                MergeEventStreamSingleParam(cgiParam, ref subscribeMotionEvents, ref unsubscribeMotionEvents);
                                break;

                            case "VideoAnalyticsEvent":
                                MergeEventStreamSingleParam(cgiParam, ref subscribeVideoInputAnalyticsEvents, ref unsubscribeVideoInputAnalyticsEvents);
                                break;

                            case "CustomEvent":
                                MergeEventStreamSingleParam(cgiParam, ref subscribeCustomEvents, ref unsubscribeCustomEvents);
                                break;

                            case "SerialPortEvent":
                                MergeEventStreamSingleParam(cgiParam, ref subscribeSerialPortEvents, ref unsubscribeSerialPortEvents);
                                break;

                            case "PTZEvent":
                                MergeEventStreamSingleParam(cgiParam, ref subscribePTZEvents, ref unsubscribePTZEvents);
                                break;

                            case "StorageStatus":
                                MergeEventStreamSingleParam(cgiParam, ref subscribeStorageStatusEvent, ref unsubscribeStorageStatusEvent);
                                break;

                            case "StorageState":
                                MergeEventStreamSingleParam(cgiParam, ref subscribeStorageStateEvent, ref unsubscribeStorageStateEvent);
                                break;
                        }
                        break;
                }
        }

        /// <summary>
        /// Parses one pair into fresh subscribe and unsubscribe arrays and folds each into the
        /// caller's running arrays. The arrays are passed by ref so that a repeated category
        /// accumulates rather than replacing the earlier pair.
        /// </summary>
        private void MergeEventStreamSingleParam(ParameterPair cgiParamPair, ref int[] subscribeEntities, ref int[] unsubscribeEntities)
        {
            int[] subscribe, unsubscribe;
            UnserializeEventStreamSingleParam(cgiParamPair, out subscribe, out unsubscribe);
            subscribeEntities = MergeEntities(subscribeEntities, subscribe);
            unsubscribeEntities = MergeEntities(unsubscribeEntities, unsubscribe);
        }

        /// <summary>
        /// A null on either side returns the other array as is, so two nulls stay null. Otherwise
        /// the result is a new array with the existing items first and the added ones after,
        /// duplicates kept. Example: [1,2] merged with [2,5] gives [1,2,2,5].
        /// </summary>
        private static int[] MergeEntities(int[] existing, int[] added)
        {
            if (existing == null) return added;
            if (added == null) return existing;
            return existing.Concat(added).ToArray();
        }

        /// <summary>
        /// Reads the entity list from the key's text after ':' and files it under subscribe or
        /// unsubscribe according to the value. Example: key MotionEvent:4,7 with value on yields
        /// subscribe [4,7], and with value off it yields unsubscribe [4,7].
        /// </summary>
        private void UnserializeEventStreamSingleParam(ParameterPair cgiParamPair, out int[] subscribeEntities, out int[] unsubscribeEntities)
        {
            // Both outputs start as null, so a value other than exactly on or off produces nothing
            // to merge and the pair has no effect.
            subscribeEntities = null;
            unsubscribeEntities = null;

            //
            // Extract entities (eg. physical IDs)
            //
            string[] split = cgiParamPair.Parameter.Split(':');
            int[] entities = null;
            // A key with no suffix, or with the literal all, becomes the single-element list [-1],
            // the marker for every entity of the category. Only split[1] is read, so any text
            // after a second ':' is ignored.
            if (split.Length == 1 || split[1] == "all")
            {
                entities = new int[1];
                entities[0] = -1;
            }
            else
            {
                // The suffix holds comma-separated numbers. An empty item or a non-number makes
                // int.Parse throw, as with MotionEvent:1,,2.
                string[] enitiesString = split[1].Split(',');
                entities = new int[enitiesString.Length];
                for (int i = 0; i < enitiesString.Length; i++)
                {
                    entities[i] = int.Parse(enitiesString[i]);
                }
            }

            //
            // Determine if we subscribe or unsubscribe from events
            //
            if (cgiParamPair.Value == "on")
            {
                subscribeEntities = entities;
            }
            else if (cgiParamPair.Value == "off")
            {
                unsubscribeEntities = entities;
            }
        }

        #endregion
    };
}
