using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Lantedor.UnitSimulator;
using Lantedor.UnitSimulator.Utilities;
using Xunit;

namespace Streaming.Tests
{
    /// <summary>One simulated unit started as the simulator's start does, on an .h264 file made by ffmpeg.</summary>
    public sealed class SimulatedUnitFixture : IDisposable
    {
        private readonly SimulatedUnits m_units = new SimulatedUnits();

        public SimulatedUnitFixture()
            : this("sample.h264", path => MakeVideo("-c:v libx264 -x264-params aud=1 -profile:v baseline -g 25 -bf 0 -pix_fmt yuv420p -f h264", path))
        {
        }

        /// <summary>Writes the media file (given its path) and starts a unit streaming it.</summary>
        internal SimulatedUnitFixture(string mediaName, Action<string> writeMedia)
        {
            Folder = Path.Combine(Path.GetTempPath(), "h8sim-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            string video = Path.Combine(Folder, mediaName);
            writeMedia(video);
            string xml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Units.xml"))
                .Replace("SimulatorFiles/VideoFiles/sample.h264", video);
            string unitsXml = Path.Combine(Folder, "Units.xml");
            File.WriteAllText(unitsXml, xml);
            m_units.CreateUnits(1, unitsXml);
            Unit = m_units[0];
        }

        public string Folder { get; private set; }

        public Unit Unit { get; private set; }

        /// <summary>The port CreateUnits gave the unit; its streams are served there.</summary>
        public int RtspPort
        {
            get { return Unit.UnitConfig.RtspPort; }
        }

        public string Http(string pathAndQuery, string postBody = null)
        {
            using (var client = new WebClient())
            {
                string url = "http://127.0.0.1:" + Unit.UnitConfig.Port + pathAndQuery;
                return postBody == null ? client.DownloadString(url) : client.UploadString(url, postBody);
            }
        }

        public static void MakeVideo(string ffmpegOutput, string path)
        {
            Run("ffmpeg", "-loglevel error -y -f lavfi -i testsrc=size=320x240:rate=25 -t 2 " + ffmpegOutput + " \"" + path + "\"");
        }

        public static string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }
                return output;
            }
        }

        public void Dispose()
        {
            m_units.Dispose();
            Unit.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    public class SimulatorTests : IClassFixture<SimulatedUnitFixture>
    {
        private readonly SimulatedUnitFixture m_fixture;

        public SimulatorTests(SimulatedUnitFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void ParamCgiReadsAndChangesTheUnitConfiguration()
        {
            Assert.Equal("General.Brand.CompanyName=Simulated\r\n#error.No.Such=501:Parameter is not supported\r\n",
                m_fixture.Http("/api/param.cgi?req=General.Brand.CompanyName&req=No.Such"));
            m_fixture.Http("/api/param.cgi", "VideoInput.1.Brightness=77");
            Assert.Equal("VideoInput.1.Brightness=77\r\n", m_fixture.Http("/api/param.cgi?req=VideoInput.1.Brightness"));
            Assert.Equal("77", m_fixture.Unit.XMLConfig.GetValue("VideoInput.1.Brightness"));
            Assert.Equal("VideoInput.1.RecordingState=Started", m_fixture.Http("/api/storagecontrol.cgi?Command=StartRecording&VideoInputNum=1"));
            var noInput = Assert.Throws<WebException>(() => m_fixture.Http("/api/storagecontrol.cgi?Command=StartRecording&VideoInputNum=9"));
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)noInput.Response).StatusCode);
            Assert.Contains("<SequenceId>1_1</SequenceId>", m_fixture.Http("/api/storage.cgi?req=SequenceSearch",
                "<SequenceSearchRequest><VideoInputNum>1</VideoInputNum><TimeSpan><StartTime /><EndTime /></TimeSpan><MaxResults /></SequenceSearchRequest>"));
        }

        [Fact]
        public void StorageSearchWithoutMaxResultsPagesThroughTheRecordedSequences()
        {
            for (int i = 0; i < 3; i++)
            {
                m_fixture.Http("/api/storagecontrol.cgi?Command=StopRecording&VideoInputNum=1");
                m_fixture.Http("/api/storagecontrol.cgi?Command=StartRecording&VideoInputNum=1");
            }
            string first = m_fixture.Http("/api/storage.cgi?req=SequenceSearch",
                "<SequenceSearchRequest><VideoInputNum>1</VideoInputNum><TimeSpan><StartTime /><EndTime /></TimeSpan></SequenceSearchRequest>");
            Assert.Equal(2, Regex.Matches(first, "<SequenceId>").Count);
            Assert.Contains("<MoreResults>true</MoreResults>", first);
            string session = Regex.Match(first, "<SearchSessionId>(.*?)</SearchSessionId>").Groups[1].Value;
            Assert.Contains("<SequenceId>1_", m_fixture.Http("/api/storage.cgi?req=NextResults",
                "<NextResultsRequest><SearchSessionId>" + session + "</SearchSessionId></NextResultsRequest>"));
        }

        [Fact]
        public void FirmwareUploadIsRefusedAfterASuccessfulUploadUntilTheNextStart()
        {
            Assert.Contains("UploadDelay=5", m_fixture.Http("/api/firmwareupgrade.cgi?action=start"));
            Thread.Sleep(5500);
            Assert.Equal(HttpStatusCode.OK, UploadFirmware());
            Assert.Equal(HttpStatusCode.PreconditionFailed, UploadFirmware());
        }

        private HttpStatusCode UploadFirmware()
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + m_fixture.Unit.UnitConfig.Port + "/api/firmwareupgrade.cgi?action=upload");
            request.Method = "POST";
            request.ContentType = "application/octet-stream";
            request.Timeout = 10000;
            byte[] firmware = new byte[64];
            request.ContentLength = firmware.Length;
            using (Stream body = request.GetRequestStream())
            {
                body.Write(firmware, 0, firmware.Length);
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode;
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                return ((HttpWebResponse)e.Response).StatusCode;
            }
        }

        [Fact]
        public void SimulatorCgiEventReachesTheEventStream()
        {
            using (var client = new TcpClient("127.0.0.1", m_fixture.Unit.UnitConfig.Port))
            {
                NetworkStream stream = client.GetStream();
                byte[] request = Encoding.ASCII.GetBytes("GET /api/events.cgi?InputPin:1=on&StorageStatus=on&Tampering=on HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                stream.Write(request, 0, request.Length);
                string received = ReadUntil(stream, "EventStreamId=");
                Assert.StartsWith("HTTP/1.1 200", received);

                m_fixture.Http("/simulator.cgi?action=InputPinClose&EntityNbr=1");
                received = ReadUntil(stream, "<InputPin");
                Assert.Contains("<InputPin EntityNbr=\"1\" State=\"close\" />", received);

                m_fixture.Http("/simulator.cgi?action=StorageStatusEvent&Status=full");
                Assert.Contains("<StorageStatus Status=\"full\" />", ReadUntil(stream, "<StorageStatus"));

                m_fixture.Http("/simulator.cgi?action=TamperingEvent&EntityNbr=1&State=on");
                Assert.Contains("<Tampering EntityNbr=\"1\" />", ReadUntil(stream, "<Tampering"));
            }
        }

        [Fact]
        public void EventTypeNamedTwiceInOneRequestKeepsBothSettings()
        {
            using (var client = new TcpClient("127.0.0.1", m_fixture.Unit.UnitConfig.Port))
            {
                NetworkStream stream = client.GetStream();
                byte[] request = Encoding.ASCII.GetBytes("GET /api/events.cgi?InputPin:2=on&InputPin:1=off HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                stream.Write(request, 0, request.Length);
                Assert.StartsWith("HTTP/1.1 200", ReadUntil(stream, "EventStreamId="));

                m_fixture.Http("/simulator.cgi?action=InputPinClose&EntityNbr=2");
                Assert.Contains("<InputPin EntityNbr=\"2\" State=\"close\" />", ReadUntil(stream, "<InputPin"));
            }
        }

        /// <summary>Reads until a message (ending with an empty line) holding mustContain has arrived.</summary>
        private static string ReadUntil(NetworkStream stream, string mustContain)
        {
            stream.ReadTimeout = 5000;
            var text = new StringBuilder();
            var buffer = new byte[4096];
            while (!(text.ToString().Contains(mustContain) && text.ToString().EndsWith("\r\n\r\n")))
            {
                int read = stream.Read(buffer, 0, buffer.Length);
                Assert.True(read > 0, "stream closed: " + text);
                text.Append(Encoding.UTF8.GetString(buffer, 0, read));
            }
            return text.ToString();
        }

        [Fact]
        public void DiscoveryRequestIsAnsweredWithTheUnitIdentity()
        {
            IPAddress address = NicUtilities.IP.Address;
            using (var client = new UdpClient(new IPEndPoint(address, 0)))
            {
                int port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
                byte[] request = Encoding.ASCII.GetBytes("<DiscoveryRequest><IpAddress>" + address + "</IpAddress><Port>" + port +
                                                         "</Port><ConnectionType>broadcast_udp</ConnectionType></DiscoveryRequest>\r\n\r\n");
                client.Client.ReceiveTimeout = 5000;
                client.Send(request, request.Length, new IPEndPoint(address, 48879));
                IPEndPoint from = null;
                string reply = Encoding.ASCII.GetString(client.Receive(ref from));
                Assert.Contains("<HttpPort>" + m_fixture.Unit.UnitConfig.Port + "</HttpPort>", reply);
                Assert.Contains("<MacAddress>" + m_fixture.Unit.UnitConfig.MAC + "</MacAddress>", reply);
                Assert.Contains("<CompanyName>Simulated</CompanyName>", reply);
            }
        }

        [Fact]
        public void BroadcastDiscoveryRequestIsAnsweredByEveryUnit()
        {
            using (var second = new SimulatedUnits())
            using (var client = new UdpClient(new IPEndPoint(NicUtilities.IP.Address, 0)))
            {
                second.CreateUnits(1, Path.Combine(m_fixture.Folder, "Units.xml"));
                int port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
                byte[] request = Encoding.ASCII.GetBytes("<DiscoveryRequest><IpAddress>" + NicUtilities.IP.Address + "</IpAddress><Port>" + port +
                                                         "</Port><ConnectionType>broadcast_udp</ConnectionType></DiscoveryRequest>\r\n\r\n");
                client.EnableBroadcast = true;
                client.Client.ReceiveTimeout = 5000;
                // The loopback's broadcast address: the probe stays on this machine.
                client.Send(request, request.Length, new IPEndPoint(IPAddress.Parse("127.255.255.255"), 48879));
                var replies = new List<string>();
                IPEndPoint from = null;
                while (replies.Count < 2)
                {
                    replies.Add(Encoding.ASCII.GetString(client.Receive(ref from)));
                }
                Assert.Contains(replies, reply => reply.Contains("<MacAddress>" + m_fixture.Unit.UnitConfig.MAC + "</MacAddress>"));
                Assert.Contains(replies, reply => reply.Contains("<MacAddress>" + second[0].UnitConfig.MAC + "</MacAddress>"));
            }
        }

        [Fact]
        public void SerialDataPutOverHttpWithoutATcpClientIsWrittenToTheDevice()
        {
            // The device: a pseudo-terminal linked under a name Mono lists as a serial port.
            int master = posix_openpt(0x102 /* O_RDWR | O_NOCTTY */);
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            string device = "/dev/ttyUSB" + Guid.NewGuid().ToString("N");
            Assert.Equal(0, symlink(Marshal.PtrToStringAnsi(ptsname(master)), device));
            string unitsXml = Path.Combine(m_fixture.Folder, "SerialUnits.xml");
            File.WriteAllText(unitsXml, File.ReadAllText(Path.Combine(m_fixture.Folder, "Units.xml")).Replace("  <PTZ>",
                "  <SerialPort><Capabilities><EntityCount>1</EntityCount></Capabilities><_1><LocalPort>" + device + "</LocalPort><Port>0</Port></_1></SerialPort>\n  <PTZ>"));
            try
            {
                using (var units = new SimulatedUnits())
                {
                    units.CreateUnits(1, unitsXml);
                    var listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
                    {
                        var channel = new Lantedor.Net.Streaming.CommunicationChannel.SocketCommunicationChannel(listener.AcceptSocket());
                        listener.Stop();
                        var request = new Lantedor.UnitSimulator.Common.Http.HttpRequest { Method = Lantedor.UnitSimulator.Common.Http.HttpMethodTypes.Put, Body = "ABC" };
                        units[0].SerialPorts[0].OnSimulatedSerialData(new Lantedor.UnitSimulator.Common.Http.HttpContext(request, channel));
                    }
                    var buffer = new byte[16];
                    var received = System.Threading.Tasks.Task.Run(() => (int)read(master, buffer, (IntPtr)buffer.Length));
                    Assert.True(received.Wait(5000), "nothing written to the device");
                    Assert.Equal("ABC", Encoding.ASCII.GetString(buffer, 0, received.Result));
                }
            }
            finally
            {
                File.Delete(device);
                close(master);
            }
        }

        [DllImport("libc")]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int close(int fd);

        [DllImport("libc")]
        private static extern int symlink(string target, string linkPath);

        [Theory]
        [InlineData("tcp")]
        [InlineData("udp")]
        [InlineData("http")]
        public void RtspStreamOfTheH264FileGivesDistinctFramesAtTheUnitsRate(string transport)
        {
            // RTSP over HTTP is tunnelled through the unit's HTTP server.
            int port = transport == "http" ? m_fixture.Unit.UnitConfig.Port : m_fixture.RtspPort;
            AssertDistinctFramesAt25Fps(port, transport);
        }

        [Theory]
        [InlineData("tcp")]
        [InlineData("udp")]
        public void RtspStreamOfAnNv12FileIsEncodedIntoDistinctFramesAtTheUnitsRate(string transport)
        {
            using (var nv12Unit = new SimulatedUnitFixture("sample.nv12", path => SimulatedUnitFixture.MakeVideo("-pix_fmt nv12 -f rawvideo", path)))
            {
                // A longer analysis: under load the encoder's first key frame (with the in-band SPS)
                // can come after ffprobe's default 5 s, and the SDP's fixed SPS would be reported.
                AssertDistinctFramesAt25Fps(nv12Unit.RtspPort, transport, "-analyzeduration 20000000");
            }
        }

        [Fact]
        public void RtspStreamOfAnNv12FileShowsItsImagesOneAfterAnother()
        {
            // 320x240 images (the unit's resolution), each of one brightness: 40, 43, 46, ...
            using (var nv12Unit = new SimulatedUnitFixture("sample.nv12", path => WriteGrayNv12(path, 320 * 240, 50)))
            {
                double[] brightness = SimulatedUnitFixture.Run("timeout", "60 ffmpeg -v error -analyzeduration 20000000 -rtsp_transport tcp -i rtsp://127.0.0.1:" +
                        nv12Unit.RtspPort + "/VideoInput/1/h264/1 -frames:v 8 -vf signalstats,metadata=print:key=lavfi.signalstats.YAVG:file=- -f null -")
                    .Split('\n').Where(line => line.StartsWith("lavfi.signalstats.YAVG="))
                    .Select(line => double.Parse(line.Substring("lavfi.signalstats.YAVG=".Length), System.Globalization.CultureInfo.InvariantCulture)).Take(8).ToArray();
                Assert.Equal(8, brightness.Length);
                // The first picture may repeat and a picture may be dropped; each other step is one image.
                double[] steps = brightness.Skip(2).Select((value, i) => value - brightness[i + 1]).ToArray();
                Assert.True(steps.All(step => step > 1 && step < 10) && steps.Any(step => step < 5), "brightness " + string.Join(" ", brightness));
            }
        }

        private static void WriteGrayNv12(string path, int pixels, int images)
        {
            using (var file = File.Create(path))
            {
                for (int i = 0; i < images; i++)
                {
                    byte[] image = Enumerable.Repeat((byte)128, pixels * 3 / 2).ToArray();
                    for (int p = 0; p < pixels; p++)
                    {
                        image[p] = (byte)(40 + 3 * i);
                    }
                    file.Write(image, 0, image.Length);
                }
            }
        }

        /// <summary>
        /// Decodes frames of the stream: each picture differs from the others (testsrc moves) and
        /// their times advance by whole frames of the unit's 25 fps (3600 of the 90 kHz clock; the
        /// first frame's time may repeat, a frame may be dropped).
        /// </summary>
        private static void AssertDistinctFramesAt25Fps(int rtspPort, string transport, string options = "")
        {
            string[] frames = SimulatedUnitFixture.Run("timeout", "60 ffmpeg -v error " + options + " -rtsp_transport " + transport +
                    " -i rtsp://127.0.0.1:" + rtspPort + "/VideoInput/1/h264/1 -frames:v 12 -enc_time_base -1 -fps_mode passthrough -f framemd5 -")
                .Split('\n').Where(line => line.StartsWith("0,")).ToArray();
            Assert.Equal(12, frames.Length);
            Assert.Equal(12, frames.Select(line => line.Split(',')[5]).Distinct().Count());
            long[] times = frames.Skip(1).Select(line => long.Parse(line.Split(',')[2].Trim())).ToArray();
            for (int i = 1; i < times.Length; i++)
            {
                long step = times[i] - times[i - 1];
                Assert.True(step >= 3598 && Math.Abs(step - Math.Round(step / 3600.0) * 3600) <= 2, "frame times " + string.Join(" ", times));
            }
        }

        [Fact]
        public void RtpVideoStreamGoesOnAfterAKeepalive()
        {
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
                string session = m_fixture.Http("/api/rtpvideo.cgi?Action=start&InputNumber=1&Codec=h264&StreamNumber=1&IpAddress=127.0.0.1&DstPort=" + port)
                    .Trim().Substring("SessionId=".Length);
                receiver.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                receiver.Receive(ref from);

                m_fixture.Http("/api/rtpvideo.cgi?Action=keepalive&SessionId=" + session);
                Thread.Sleep(500);
                while (receiver.Available > 0)
                {
                    receiver.Receive(ref from);
                }
                Assert.NotEmpty(receiver.Receive(ref from));

                m_fixture.Http("/api/rtpvideo.cgi?Action=stop&SessionId=" + session);
            }
        }

        [Fact]
        public void RecordedPcapOfTheStreamIsReplayedOverRtsp()
        {
            // Records the unit's RTP output (started as rtpvideo.cgi does) into a capture file.
            var packets = new List<byte[]>();
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                ushort port = (ushort)((IPEndPoint)receiver.Client.LocalEndPoint).Port;
                m_fixture.Unit.StartOutput((ushort)m_fixture.RtspPort, "/VideoInput/1/h264/1", ProtocolType.Udp, IPAddress.Loopback, port);
                receiver.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                while (packets.Count < 150)
                {
                    packets.Add(receiver.Receive(ref from));
                }
                m_fixture.Unit.StopOutput((ushort)m_fixture.RtspPort, "/VideoInput/1/h264/1");
            }

            using (var pcapUnit = new SimulatedUnitFixture("sample.pcap", path => WritePcap(path, packets)))
            {
                Assert.Equal("stream|codec_name=h264|width=320|height=240", Probe(pcapUnit.RtspPort, "tcp"));
            }
        }

        [Fact]
        public void RtpOutputAskedBeforeItsSourceIsRegisteredIsSentWhenAskedAgain()
        {
            var source = new LateSource();
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                ushort port = (ushort)((IPEndPoint)receiver.Client.LocalEndPoint).Port;
                ushort rtspPort = (ushort)m_fixture.RtspPort;
                // The first request finds no source; once the source is registered, a new request starts the output.
                m_fixture.Unit.StartOutput(rtspPort, source.ContentBaseUrlPath, ProtocolType.Udp, IPAddress.Loopback, port);
                m_fixture.Unit.RegisterRTSPSource(rtspPort, source);
                try
                {
                    m_fixture.Unit.StartOutput(rtspPort, source.ContentBaseUrlPath, ProtocolType.Udp, IPAddress.Loopback, port);
                    var frame = new LateBuffer(Encoding.ASCII.GetBytes("frame"));
                    source.Send(frame);
                    receiver.Client.ReceiveTimeout = 5000;
                    IPEndPoint from = null;
                    Assert.Equal(frame.Data, receiver.Receive(ref from));
                }
                finally
                {
                    m_fixture.Unit.StopOutput(rtspPort, source.ContentBaseUrlPath);
                    m_fixture.Unit.UnregisterRtspSource(rtspPort, source);
                }
            }
        }

        private sealed class LateSource : Lantedor.MediaServer.IMediaSource
        {
            public override string MediaDescription { get { return string.Empty; } }
            public override string ContentBaseUrlPath { get { return "/Late/1"; } }
            public override void Start() { }
            public override void Stop() { }
            public override void Dispose() { }
        }

        private sealed class LateBuffer : Lantedor.MediaServer.IMediaBuffer
        {
            public LateBuffer(byte[] data) { Data = data; }
            public byte[] Data { get; private set; }
            public int DataLength { get { return Data.Length; } }
            public void Release() { }
        }

        /// <summary>A libpcap capture (Ethernet, IPv4, UDP 127.0.0.1:5000 to :6000, 10 ms apart) and its .sdp.</summary>
        private static void WritePcap(string path, List<byte[]> payloads)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(0xa1b2c3d4u);
                writer.Write((ushort)2);
                writer.Write((ushort)4);
                writer.Write(0);
                writer.Write(0u);
                writer.Write(65535u);
                writer.Write(1u);
                for (int i = 0; i < payloads.Count; i++)
                {
                    byte[] payload = payloads[i];
                    int length = 14 + 20 + 8 + payload.Length;
                    writer.Write((uint)(1000 + i / 100));
                    writer.Write((uint)(i % 100 * 10000));
                    writer.Write((uint)length);
                    writer.Write((uint)length);
                    writer.Write(new byte[12]);
                    writer.Write(new byte[] { 0x08, 0x00 });
                    writer.Write(new byte[] { 0x45, 0, (byte)((length - 14) >> 8), (byte)(length - 14), 0, 0, 0x40, 0, 64, 17, 0, 0, 127, 0, 0, 1, 127, 0, 0, 1 });
                    writer.Write(new byte[] { 0x13, 0x88, 0x17, 0x70, (byte)((payload.Length + 8) >> 8), (byte)(payload.Length + 8), 0, 0 });
                    writer.Write(payload);
                }
            }
            File.WriteAllText(Path.ChangeExtension(path, ".sdp"),
                "v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=pcap\r\nt=0 0\r\nm=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=fmtp:96 packetization-mode=1\r\n");
        }

        private static string Probe(int rtspPort, string transport, string options = "")
        {
            return SimulatedUnitFixture.Run("timeout", "40 ffprobe -v error " + options + " -rtsp_transport " + transport +
                " -show_entries stream=codec_name,width,height -of compact rtsp://127.0.0.1:" + rtspPort + "/VideoInput/1/h264/1").Trim();
        }
    }
}
