/*
 * Handles MJPEG video requests by reading InputNumber, StreamNumber and FrameRate from the query.
 * A request with no usable input number is rejected with 400 and the connection closed; otherwise
 * a JpegStreamCommand carrying the three values is raised.
 */
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Commands;
using Lantedor.UnitSimulator.Utilities;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http.Cgi
{
    [Cgi("/api/mjpegvideo.cgi")]
    internal class MjpegVideoCgiHandler : CgiBase
    {
        public MjpegVideoCgiHandler(ICommandHandler commandHandler)
            : base(commandHandler)
        {
        }

        public override void HandleRequest(HttpContext context)
        {
            int inputNumber, streamNumber, frameRate;
            UnserializeMjpegVideoParameters(context.Request.Url, out inputNumber, out streamNumber, out frameRate);
            // inputNumber doubles as the failure flag. The parser zeroes it on any parse error,
            // and a missing or non-positive value also fails here, so the connection is closed
            // with Bad Request. Example: InputNumber=2&FrameRate=x ends with inputNumber 0 and a
            // 400 reply.
            if (inputNumber <= 0)
            {
                context.Response.Status = HttpResponseStatusCodes.BadRequest;
                context.Close();
                return;
            }

            var command = new JpegStreamCommand(context);
            command.InputNumber = inputNumber;
            command.StreamNumber = streamNumber;
            command.FrameRate = frameRate;

            // Only a command is raised because we must receive the packetOut injection handle of the video source driver
            RaiseCommandReceived(command);
        }

        /// <summary>
        /// All three outputs start at 0, which also stands for an absent StreamNumber or FrameRate.
        /// Parsing stops at the first value that fails to parse.
        /// </summary>
        private void UnserializeMjpegVideoParameters(HttpUrl url, out int inputNumber, out int streamNumber, out int frameRate)
        {
            inputNumber = streamNumber = frameRate = 0;
            //
            // Extract params from query
            //
            if (string.IsNullOrEmpty(url.Query))
                return;
            // The leading '?' is removed before the query is split on '&', and keys other than the
            // three below are skipped.
            string query = url.Query.Substring(1);
            var paramList = new ParameterPairList(query, "&");
            foreach (ParameterPair cgiParam in paramList)
                switch (cgiParam.Parameter)
                {
                    case "InputNumber":
                        if (!int.TryParse(cgiParam.Value, out inputNumber))
                        {
                            inputNumber = 0;
                            return;
                        }
                        break;

                    case "StreamNumber":
                        if (!int.TryParse(cgiParam.Value, out streamNumber))
                        {
                            inputNumber = 0;
                            return;
                        }
                        break;

                    case "FrameRate":
                        if (!int.TryParse(cgiParam.Value, out frameRate))
                        {
                            inputNumber = 0;
                            return;
                        }
                        break;
                }
        }
    };
}
