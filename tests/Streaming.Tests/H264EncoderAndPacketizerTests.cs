using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DualH264Streamer;
using EncoderWrapper.Interface;
using Lantedor.MediaServer;
using Lantedor.Memory;
using Xunit;

namespace Streaming.Tests
{
    public class H264EncoderAndPacketizerTests
    {
        // An encoder that encodes nothing itself: it hands back the picture given to it, when told to,
        // from inside the calls the packetizer makes.
        private sealed class ScriptedEncoder : IEncoderWrapper
        {
            public event EncoderWrapperNewImageDelegate NewImageHandler;
            public byte[] PictureOnStop;
            public Action OnStop;
            public bool Started;

            public int ConfigureEncoder(int bitrate, int keyFrameInterval, int pFrameInterval, int frameRateNum, int frameRateDen, EncoderProfile profile) { return 0; }
            public int DeConfigureEncoder() { return 0; }
            public bool StartEncoder() { Started = true; return true; }
            public bool StopEncoder()
            {
                Started = false;
                if (PictureOnStop != null)
                {
                    var handle = GCHandle.Alloc(PictureOnStop, GCHandleType.Pinned);
                    NewImageHandler(handle.AddrOfPinnedObject(), PictureOnStop.Length, 1);
                    handle.Free();
                }
                OnStop?.Invoke();
                return true;
            }
            public bool ResetCounters() { return true; }
            public int PutImage(byte[] image, int length, ulong indexStamp) { return 0; }
            public bool DropFrames(int count, out ulong lastIndexStamp) { lastIndexStamp = 0; return true; }
            public int GetFreeBufferCount(out int freeOutputBufferCount) { freeOutputBufferCount = 8; return 8; }
            public bool GetStatusCounters(ref EncoderStatus status) { return true; }
            public void Dispose() { }
        }

        private static H264EncoderAndPacketizer Packetizer(MemoryBufferPool pool, ScriptedEncoder encoder)
        {
            var packetizer = new H264EncoderAndPacketizer("/VideoInput/1/h264/1", null, pool, 12, 4000, 500, 30, 1000, 8, 64, 48, EncoderProfile.Baseline, false) { FrameRate = 15 };
            var field = typeof(H264EncoderAndPacketizer).GetField("h264Encoder", BindingFlags.NonPublic | BindingFlags.Instance);
            ((IDisposable)field.GetValue(packetizer)).Dispose();
            field.SetValue(packetizer, encoder);
            return packetizer;
        }

        // Starts a restart on another thread and returns once the restart has stopped the encoder,
        // in the pause before it starts it again.
        private static Task RestartUpToItsPause(H264EncoderAndPacketizer packetizer, ScriptedEncoder encoder)
        {
            packetizer.Start();
            var restartStopped = new ManualResetEventSlim();
            encoder.OnStop = () => restartStopped.Set();
            var restart = Task.Run(() => packetizer.Reconfigure(new MediaParams { KeyframesInterval = 30, Bitrate = 2000 }, 15, EncoderProfile.Baseline));
            Assert.True(restartStopped.Wait(5000));
            encoder.OnStop = null;
            return restart;
        }

        [Fact]
        public void APictureDeliveredDuringARestartGivesItsBufferBack()
        {
            var pool = new MemoryBufferPool("PacketizerTests");
            var encoder = new ScriptedEncoder();
            var packetizer = Packetizer(pool, encoder);
            packetizer.Start();

            encoder.PictureOnStop = new byte[] { 0, 0, 0, 1, 0x65, 0x88, 0x84, 0x21, 0xA0 };
            Assert.True(packetizer.Reconfigure(new MediaParams { KeyframesInterval = 30, Bitrate = 2000 }, 15, EncoderProfile.Baseline));

            Assert.Equal(0, pool.UsedBuffers);
            encoder.PictureOnStop = null;
            packetizer.Dispose();
        }

        [Fact]
        public void AStopDuringARestartLeavesTheStreamStopped()
        {
            var encoder = new ScriptedEncoder();
            var packetizer = Packetizer(new MemoryBufferPool("PacketizerTests"), encoder);
            var restart = RestartUpToItsPause(packetizer, encoder);
            packetizer.Stop();
            restart.Wait();

            Assert.False(packetizer.IsRunning);
            Assert.False(encoder.Started);
            packetizer.Dispose();
        }

        [Fact]
        public void ADisposeDuringARestartLetsTheRestartEnd()
        {
            var encoder = new ScriptedEncoder();
            var packetizer = Packetizer(new MemoryBufferPool("PacketizerTests"), encoder);
            var restart = RestartUpToItsPause(packetizer, encoder);
            packetizer.Dispose();

            Assert.True(restart.Wait(10000));
            Assert.False(encoder.Started);
        }
    }
}
