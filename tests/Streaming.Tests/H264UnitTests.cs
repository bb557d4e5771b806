using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DualH264Streamer;
using H264Reader;
using Lantedor.Memory;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Sharp.H264.Interfaces;
using Xunit;

namespace Streaming.Tests
{
    public class H264UnitTests
    {
        private sealed class ConsoleLogger : IPackageLogger
        {
            public bool IsSourceActive(string source) { return true; }
            public void LogDebug(string source, string message, Exception exception) { }
            public void LogError(string source, string message, Exception exception) { Console.WriteLine("ERROR " + message + " " + exception); }
            public void LogInformation(string source, string message) { }
            public void LogPerformance(string source, string message) { }
            public void LogWarning(string source, string message, Exception exception) { Console.WriteLine("WARN " + message + " " + exception); }
            public void RegisterSourceIfNecessary(string sourceName, bool isActive) { }
        }

        [Fact]
        public void ImagesOfTheContextInputAreServedOverRtsp()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var hardware = new HardwareConfiguration
            {
                SharpCameras = new[]
                {
                    new SharpCamera { CameraPurpose = CameraPurpose.Context, SensorType = SensorType.Normal },
                    new SharpCamera { CameraPurpose = CameraPurpose.Lpr, SensorType = SensorType.Normal }
                }
            };
            using (var unit = new H264Unit(null, port, new ConsoleLogger(), hardware))
            {
                unit.Start(15);
                Assert.Equal(Tuple.Create("VideoInput.1.h264.1.Bitrate", "1000"), unit.GetParameterValues(new[] { "VideoInput.1.h264.1.Bitrate" }).Single());

                var probe = Process.Start(new ProcessStartInfo("timeout", "30 ffprobe -v error -rtsp_transport tcp -show_entries stream=codec_name,width,height -of compact rtsp://127.0.0.1:" + port + "/VideoInput/1/h264/1")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                var image = new byte[1280 * 960 * 3 / 2];
                ulong number = 0;
                bool sent = false, checkedStatus = false;
                while (!probe.WaitForExit(60))
                {
                    number++;
                    image[(int)(number * 997 % (ulong)image.Length)] = (byte)number;
                    sent |= unit.SendImage(1, image, image.Length, number, TimeSpan.FromMilliseconds(number * 66));
                    // The encoder starts at the probe's PLAY: checked once it has handed on a frame.
                    Dictionary<string, string> status;
                    if (!checkedStatus && unit.GetEncoderStatus(1, out status))
                    {
                        checkedStatus = true;
                        Assert.Contains("totalFrames", status.Keys);
                        Assert.Contains(unit.GetStreamsList(), s => s.SourceURI != null && s.SourceURI.Contains("/VideoInput/1/h264/1"));
                    }
                }
                Assert.True(sent);
                Assert.True(checkedStatus, "the encoder never reported a frame");
                Assert.Equal("stream|codec_name=h264|width=1280|height=960", probe.StandardOutput.ReadToEnd().Trim());
                unit.Stop();
            }
        }

        [Fact]
        public void AnItsUnitServesAndListsItsLprStreamFromACameraSlowerThanTheStream()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // No context camera: the LPR encoder (input 2) is published as /VideoInput/1.
            var hardware = new HardwareConfiguration
            {
                SharpCameras = new[] { new SharpCamera { CameraPurpose = CameraPurpose.Lpr, SensorType = SensorType.Normal } }
            };
            using (var unit = new H264Unit(null, port, new ConsoleLogger(), hardware))
            {
                // 10 camera frames a second for a 15 fps stream: every frame is encoded.
                unit.Start(10);
                var probe = Process.Start(new ProcessStartInfo("timeout", "30 ffprobe -v error -rtsp_transport tcp -show_entries stream=codec_name -of compact rtsp://127.0.0.1:" + port + "/VideoInput/1/h264/1")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                var image = new byte[1280 * 960];
                ulong number = 0;
                bool listed = false;
                while (!probe.WaitForExit(60))
                {
                    number++;
                    image[(int)(number * 997 % (ulong)image.Length)] = (byte)number;
                    unit.SendImage(2, image, image.Length, number, TimeSpan.FromMilliseconds(number * 100));
                    Dictionary<string, string> status;
                    if (!listed && unit.GetEncoderStatus(2, out status))
                    {
                        listed = true;
                        Assert.Contains(unit.GetStreamsList(), s => s.SourceURI.Contains("/VideoInput/1/h264/1") && s.Encoder.FrameRate == 15);
                    }
                }
                Assert.True(listed, "the encoder never reported a frame");
                Assert.Equal("stream|codec_name=h264", probe.StandardOutput.ReadToEnd().Trim());
                unit.Stop();
            }
        }

        [Fact]
        public void MeasuringTheBitRateOfAnH264FileGivesItsFrameBuffersBackToThePool()
        {
            // Four frames of 40 bytes, each an access unit delimiter and an IDR slice.
            byte[] frame = Enumerable.Repeat((byte)0x11, 40).ToArray();
            new byte[] { 0, 0, 0, 1, 9, 0xF0, 0, 0, 1, 0x65 }.CopyTo(frame, 0);
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, Enumerable.Repeat(frame, 4).SelectMany(bytes => bytes).ToArray());
                var pool = new MemoryBufferPool("test");
                using (var file = new H264File(path, pool, 1, 30))
                {
                    Assert.Equal(40 * 30 * 8, file.GetBitRate());
                    // The first frame stays current; the three read after it share one buffer.
                    Assert.Equal(2, pool.AllocatedBuffers);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
