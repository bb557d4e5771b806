/*
 * Reads the PMU firmware version in one request/reply exchange.
 */
using System;
using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    public class PmuFirmwareController : Controller
    {
        public PmuFirmwareVersion GetVersion()
        {
            var response = Get(new PmuFirmwareVersionMessage());
            var reply = new PmuFirmwareVersionReply(response);
            return reply.Version;
        }
    }
}
