/*
 * Handles RTP video decode requests that start, stop or keep alive a stream toward an output,
 * issuing session ids on start and mapping them back to outputs on later requests. Start reads the
 * output, destination address, port and codec (hevc, h264 or mpeg4), replies with the new
 * SessionId and closes the context. Other actions look up the SessionId, reply with it and close
 * as well. Each completed path then raises an RTPStreamCommand, and any parse failure, unknown
 * action or unknown session id ends in 400 Bad Request.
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
    [Cgi("/api/rtpvideodecode.cgi")]
    internal class RtpVideoDecodeCgiHandler : CgiBase
    {
        /// <summary>
        /// The first id issued is 10000, and each start takes the next one.
        /// </summary>
        private uint m_sessionIdSequence = 10000;
        /// <summary>
        /// Paired maps, kept in step under lock(this), hold session id to output and output to
        /// session id, allowing one live session per output.
        /// </summary>
        private Dictionary<UInt32, int> m_sessionIdToOutputMap = new Dictionary<uint, int>();
        private Dictionary<int, UInt32> m_streamToSessionIdMap = new Dictionary<int, uint>();

        public RtpVideoDecodeCgiHandler(ICommandHandler commandHandler)
            : base(commandHandler)
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            // Preset status. The start path, the session paths and the catch each replace it with
            // OK or Bad Request.
            context.Response.Status = HttpResponseStatusCodes.ServiceUnavailable;
            ParameterPairList paramList = new ParameterPairList(context.Request.Url.Query.TrimStart('?'), "&");
            string action = paramList.GetParamValue("Action");
            try
            {
                RTPStreamCommand command = new RTPStreamCommand(context, Commands.StreamCommand.EntityType.VideoOutput);

                if (action == "start")
                {
                    // Start-only parameters are read inside this branch; the other actions need
                    // only SessionId.
                    string outputNumberString = paramList.GetParamValue("OutputNumber");
                    string codecString = paramList.GetParamValue("Codec");
                    string ipAddressString = paramList.GetParamValue("IpAddress");
                    string dstPortString = paramList.GetParamValue("DstPort");

                    command.Action = RTPStreamCommand.ActionType.start;

                    command.InputNumber = int.Parse(outputNumberString);
                    command.IpAddress = IPAddress.Parse(ipAddressString);
                    command.Port = UInt16.Parse(dstPortString);

                    // Only these three codec names are accepted. Any other value throws, and the
                    // catch answers with Bad Request.
                    switch (codecString)
                    {
                        case "hevc":
                            command.Codec = StreamCommand.CodecType.hevc;
                            break;
                        case "h264":
                            command.Codec = StreamCommand.CodecType.h264;
                            break;
                        case "mpeg4":
                            command.Codec = StreamCommand.CodecType.mpeg4;
                            break;
                        default:
                            throw new Exception("Invalid codec type");
                    }

                    uint sessionId = 0;

                    lock (this)
                    {
                        sessionId = m_sessionIdSequence++;

                        // Restarting an output retires its previous session id. For example,
                        // output 1 moves from 10000 to 10001, and 10000 stops resolving.
                        if (m_streamToSessionIdMap.TryGetValue(command.InputNumber, out uint oldSessionId))
                        {
                            m_sessionIdToOutputMap.Remove(oldSessionId);
                            m_streamToSessionIdMap.Remove(command.InputNumber);
                        }

                        m_sessionIdToOutputMap[sessionId] = command.InputNumber;
                        m_streamToSessionIdMap[command.InputNumber] = sessionId;
                    }

                    Log(string.Format("rtpvideodecode.cgi: start called on [{0}] to [{1}:{2}], sessionId is [{3}]", command.InputNumber, ipAddressString, dstPortString, sessionId));

                    context.Response.Status = HttpResponseStatusCodes.OK;
                    context.Response.SetBody("text/plain", string.Format("SessionId={0}", sessionId));
                    context.Close();
                }
                else if (action == "stop")
                {
                    command.Action = RTPStreamCommand.ActionType.stop;
                }
                else if (action == "keepalive")
                {
                    command.Action = RTPStreamCommand.ActionType.keepalive;
                }
                else if (action == "sendkeyframe")
                {
                    command.Action = RTPStreamCommand.ActionType.stop;
                }
                else
                {
                    throw new Exception("Invalid action");
                }

                // An unknown SessionId makes the dictionary indexer throw, and a non-numeric one
                // makes UInt32.Parse throw. Both land in the catch as Bad Request.
                if (action != "start")
                {
                    string sessionIdStr = paramList.GetParamValue("SessionId");
                    UInt32 sessionId = UInt32.Parse(sessionIdStr);
                    lock (this)
                    {
                        command.InputNumber = m_sessionIdToOutputMap[sessionId];

                        Log(string.Format("rtpvideodecode.cgi: [{0}] called on [{1}], sessionId is [{2}]", action, command.InputNumber, sessionIdStr));

                        // Only stop frees the session; keepalive keeps both map entries.
                        if (action == "stop")
                        {
                            m_sessionIdToOutputMap.Remove(sessionId);
                            m_streamToSessionIdMap.Remove(command.InputNumber);
                        }
                    }

                    context.Response.Status = HttpResponseStatusCodes.OK;
                    // The session id is echoed back in plain text as SessionId=<id>.
                    context.Response.SetBody("text/plain", string.Format("SessionId={0}", sessionId));
                    context.Close();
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
