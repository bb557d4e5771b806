/*
 * Handles RTP audio decode requests that start, stop or keep alive a stream toward a given output.
 * A session table lets later requests name the stream by session id instead of by output number. A
 * start reads the output, destination address, port and codec, issues a new session id and replies
 * with it at once; other actions resolve the session id back to an output. Every successful path
 * raises an RTPStreamCommand, and any parse failure, unknown action or unknown session id ends in
 * 400 Bad Request.
 */
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Utilities;
using System;
using System.Collections.Generic;
using System.Net;

namespace Lantedor.UnitSimulator.Http.Cgi
{
    [Cgi("/api/rtpaudiodecode.cgi")]
    internal class RtpAudioDecodeCgiHandler : CgiBase
    {
        /// <summary>
        /// Session ids are handed out from 10000 upward, one per start request.
        /// </summary>
        private uint m_sessionIdSequence = 10000;
        /// <summary>
        /// The two maps mirror each other, session id to output and output to session id, so each
        /// output has at most one live session. Both maps are changed only under lock(this).
        /// </summary>
        private Dictionary<UInt32, int> m_sessionIdToOutputMap = new Dictionary<uint, int>();
        private Dictionary<int, UInt32> m_streamToSessionIdMap = new Dictionary<int, uint>();

        public RtpAudioDecodeCgiHandler(ICommandHandler commandHandler)
            : base(commandHandler)
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            // All values are read up front as text, and each is parsed only by the action that
            // needs it.
            ParameterPairList paramList = new ParameterPairList(context.Request.Url.Query.TrimStart('?'), "&");
            string actionString = paramList.GetParamValue("Action");
            string outputNumberString = paramList.GetParamValue("OutputNumber");
            string codecString = paramList.GetParamValue("Codec");
            string ipAddressString = paramList.GetParamValue("IpAddress");
            string dstPortString = paramList.GetParamValue("DstPort");
            string sessionIdStr = paramList.GetParamValue("SessionId");

            try
            {
                RTPStreamCommand command = new RTPStreamCommand(context, Commands.StreamCommand.EntityType.VideoOutput);

                if (actionString == "start")
                {
                    command.Action = RTPStreamCommand.ActionType.start;

                    command.InputNumber = int.Parse(outputNumberString);
                    command.IpAddress = IPAddress.Parse(ipAddressString);
                    command.Port = UInt16.Parse(dstPortString);

                    // Only these four codec names are accepted. Any other value throws into the
                    // catch and the request gets Bad Request.
                    switch (codecString)
                    {
                        case "pcm":
                            command.Codec = StreamCommand.CodecType.pcm;
                            break;
                        case "g711":
                            command.Codec = StreamCommand.CodecType.g711;
                            break;
                        case "g721":
                            command.Codec = StreamCommand.CodecType.g721;
                            break;
                        case "g723":
                            command.Codec = StreamCommand.CodecType.g723;
                            break;
                        default:
                            throw new Exception("Invalid codec type");
                    }

                    uint sessionId = 0;

                    lock (this)
                    {
                        sessionId = m_sessionIdSequence++;

                        // A new start on an output that already has a session drops the old id
                        // first. Example: a start on output 2 gets 10000; a second start on output
                        // 2 gets 10001, and 10000 no longer resolves.
                        if (m_streamToSessionIdMap.TryGetValue(command.InputNumber, out uint oldSessionId))
                        {
                            m_sessionIdToOutputMap.Remove(oldSessionId);
                            m_streamToSessionIdMap.Remove(command.InputNumber);
                        }

                        m_sessionIdToOutputMap[sessionId] = command.InputNumber;
                        m_streamToSessionIdMap[command.InputNumber] = sessionId;
                    }

                    Log(string.Format("rtpaudiodecode.cgi: start called on [{0}] to [{1}:{2}], sessionId is [{3}]", command.InputNumber, ipAddressString, dstPortString, sessionId));

                    context.Response.Status = HttpResponseStatusCodes.OK;
                    // The reply carrying the session id is sent and the context is closed here,
                    // before the command is raised at the end.
                    context.Response.SetBody("text/plain", string.Format("SessionId={0}", sessionId));
                    context.Close();
                }
                else if (actionString == "stop")
                {
                    command.Action = RTPStreamCommand.ActionType.stop;
                }
                else if (actionString == "keepalive")
                {
                    command.Action = RTPStreamCommand.ActionType.keepalive;
                }
                else if (actionString == "sendkeyframe")
                {
                    command.Action = RTPStreamCommand.ActionType.stop;
                }
                else
                {
                    throw new Exception("Invalid action");
                }

                // Stop, keepalive and sendkeyframe name their stream by SessionId. An id not in
                // the map makes the indexer throw, and the catch answers that with Bad Request.
                if (actionString != "start")
                {
                    UInt32 sessionId = UInt32.Parse(sessionIdStr);
                    lock (this)
                    {
                        command.InputNumber = m_sessionIdToOutputMap[sessionId];

                        // Only stop removes the session from both maps; keepalive leaves it in
                        // place.
                        if (actionString == "stop")
                        {
                            m_sessionIdToOutputMap.Remove(sessionId);
                            m_streamToSessionIdMap.Remove(command.InputNumber);
                        }
                    }

                    Log(string.Format("rtpaudiodecode.cgi: [{0}] called on [{1}], sessionId is [{2}]", actionString, command.InputNumber, sessionIdStr));

                    context.Response.Status = HttpResponseStatusCodes.OK;
                }

                RaiseCommandReceived(command);
            }
            catch (Exception)
            {
                context.Response.Status = HttpResponseStatusCodes.BadRequest;
                context.Close();
            }
        }
    };
}
