/*
 * Handles start, stop, keepalive and sendkeyframe requests for RTP video streams, tracking which
 * session id belongs to which stream so later requests can name a stream by session id alone. A
 * start parses its parameters, allocates a session id, answers with it in a plain-text body and
 * forwards the command. Other actions look the stream up by SessionId, answer OK and forward. A
 * parse failure or an unknown session id becomes BadRequest.
 */
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Utilities;
using System;
using System.Collections.Generic;
using System.Net;

namespace Lantedor.UnitSimulator.Http.Cgi
{
    [Cgi("/api/rtpvideo.cgi")]
    class RtpVideoCgiHandler : CgiBase
    {
        /// <summary>
        /// Next session id to hand out: the first start returns 10000, the next 10001, and so on.
        /// </summary>
        private uint m_sessionIdSequence = 10000;
        /// <summary>
        /// Maps a session id to a stream key of the form input/codec/stream, for example 1/h264/2.
        /// </summary>
        private Dictionary<uint, String> m_sessionIdToStreamMap = new Dictionary<uint, String>();
        /// <summary>
        /// Mirror of the map above, kept in step under the same lock, so that a repeated start for
        /// the same stream can find and drop its old session id.
        /// </summary>
        private Dictionary<String, uint> m_streamToSessionIdMap = new Dictionary<string, uint>();

        public RtpVideoCgiHandler(ICommandHandler commandHandler) : base(commandHandler)
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            // All parameters are read from the URL query up front; those an action does not use
            // are ignored.
            var queryParams = new ParameterPairList(context.Request.Url.Query.TrimStart('?'), "&");

            string action = queryParams.GetParamValue("Action");
            string inputNumber = queryParams.GetParamValue("InputNumber");
            string codec = queryParams.GetParamValue("Codec");
            string streamNumber = queryParams.GetParamValue("StreamNumber");
            string ipAddress = queryParams.GetParamValue("IpAddress");
            string dstPort = queryParams.GetParamValue("DstPort");
            string sessionId = queryParams.GetParamValue("SessionId");

            try
            {
                RTPStreamCommand cmd = new RTPStreamCommand(context, StreamCommand.EntityType.VideoInput);
                if (action == "start")
                {
                    cmd.Action = RTPStreamCommand.ActionType.start;
                    // A value that fails to parse throws into the catch below and produces
                    // BadRequest before any session is created.
                    cmd.InputNumber = Int32.Parse(inputNumber);
                    cmd.StreamNumber = Int32.Parse(streamNumber);
                    cmd.IpAddress = IPAddress.Parse(ipAddress);
                    cmd.Port = UInt16.Parse(dstPort);
                    switch (codec)
                    {
                        case "hevc":
                            cmd.Codec = StreamCommand.CodecType.hevc;
                            break;
                        case "h264":
                            cmd.Codec = StreamCommand.CodecType.h264;
                            break;
                        case "mpeg4":
                            cmd.Codec = StreamCommand.CodecType.mpeg4;
                            break;
                        // An unknown codec is rejected before a session id is taken, so the
                        // sequence does not advance.
                        default:
                            context.Response.Status = HttpResponseStatusCodes.BadRequest;
                            context.Close();
                            return;
                    }

                    // The key is built from the raw query strings, so 1/h264/2 and 01/h264/2 count
                    // as different streams.
                    String stream = String.Format("{0}/{1}/{2}", inputNumber, codec, streamNumber);

                    UInt32 newSessionId = 0;
                    lock (this)
                    {
                        newSessionId = m_sessionIdSequence++;

                        UInt32 existingSessionId;
                        // Starting a stream that already has a session replaces it. The old id is
                        // removed, so a later stop or keepalive that uses it fails with
                        // BadRequest.
                        if (m_streamToSessionIdMap.TryGetValue(stream, out existingSessionId))
                        {
                            //Remove the existing stream to ensure we restart it.
                            m_sessionIdToStreamMap.Remove(existingSessionId);
                            m_streamToSessionIdMap.Remove(stream);
                        }

                        m_sessionIdToStreamMap[newSessionId] = stream;
                        m_streamToSessionIdMap[stream] = newSessionId;
                    }

                    Log($"rtpvideo.cgi: start called on [{stream}] to [{ipAddress}:{dstPort}], sessionId is [{newSessionId}]", LogArgumentSeverity.Trace);

                    context.Response.Status = HttpResponseStatusCodes.OK;
                    context.Response.SetBody("text/plain", $"SessionId={newSessionId}");
                    // The response is closed here, yet the command is still forwarded with the
                    // same context after the if chain.
                    context.Close();
                }
                else if (action == "stop")
                {
                    cmd.Action = RTPStreamCommand.ActionType.stop;
                }
                else if (action == "keepalive")
                {
                    cmd.Action = RTPStreamCommand.ActionType.keepalive;
                }
                else if (action == "sendkeyframe")
                {
                    cmd.Action = RTPStreamCommand.ActionType.stop;
                }
                else
                {
                    context.Response.Status = HttpResponseStatusCodes.BadRequest;
                    context.Close();
                    return;
                }

                // Non-start actions rebuild the stream details from the stored key rather than
                // from query parameters.
                if (action != "start")
                {
                    UInt32 parsedSessionId = UInt32.Parse(sessionId);

                    String existingStream;
                    lock (this)
                    {
                        // The indexer throws for an unknown id, and the catch turns that into
                        // BadRequest.
                        existingStream = m_sessionIdToStreamMap[parsedSessionId];
                    }

                    Log($"rtpvideo.cgi: [{action}] called on [{existingStream}], sessionId is [{sessionId}]", LogArgumentSeverity.Trace);

                    // Worked example: for 1/h264/2, first is 1 and last is 7, giving input 1,
                    // stream 2 and a codec of length 7 - 1 - 1 = 5, which is h264.
                    int first = existingStream.IndexOf("/");
                    int last = existingStream.LastIndexOf("/");

                    cmd.InputNumber = Int32.Parse(existingStream.Substring(0, first));
                    cmd.StreamNumber = Int32.Parse(existingStream.Substring(last + 1));

                    String tempCodec = existingStream.Substring(first + 1, last - first - 1);
                    switch (tempCodec)
                    {
                        case "hevc":
                            cmd.Codec = StreamCommand.CodecType.hevc;
                            break;
                        case "h264":
                            cmd.Codec = StreamCommand.CodecType.h264;
                            break;
                        case "mpeg4":
                            cmd.Codec = StreamCommand.CodecType.mpeg4;
                            break;
                    }

                    // Only stop forgets the session; the other actions leave both maps untouched.
                    if (action == "stop")
                    {
                        lock (this)
                        {
                            m_sessionIdToStreamMap.Remove(parsedSessionId);
                            m_streamToSessionIdMap.Remove(existingStream);
                        }

                    }

                    context.Response.Status = HttpResponseStatusCodes.OK;
                    context.Close();
                }

                RaiseCommandReceived(cmd);

            }
            catch (Exception)
            {
                context.Response.Status = HttpResponseStatusCodes.BadRequest;
                context.Close();
            }
        }
    }
}
