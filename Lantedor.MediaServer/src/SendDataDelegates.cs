/*
 * Declares two delegate types with identical signatures (sender object, MediaSourceArgs); as
 * distinct types, an instance of one cannot be assigned to the other.
 */
#pragma warning disable 1591
using System.Net.Sockets;
using Lantedor.Net.Streaming.Rtsp;
using Lantedor.UnitSimulator.Common.Http;

namespace Lantedor.MediaServer
{
    public delegate void OnSendDataDel(object o, MediaSourceArgs a);
    public delegate void OnSendDataSecondaryDel(object o, MediaSourceArgs a);
}

#pragma warning restore 1591
