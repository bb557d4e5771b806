using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using EncoderWrapper.Interface;
using Xunit;

namespace Camera.Tests
{
    // H264EncoderWrapper's encoder interface as DualH264Streamer and the unit simulator drive it; the encoding is done by the ffmpeg/libx264 stand-in.
    public class EncoderTests
    {
        private const int Width = 64, Height = 48, Frames = 5;

        [Fact]
        public void PicturesAreEncodedToH264()
        {
            var received = new List<KeyValuePair<byte[], ulong>>();
            using (IEncoderWrapper encoder = new H264EncoderWrapper(8, Width, Height, false, null))
            {
                encoder.NewImageHandler += (ptr, length, stamp) =>
                {
                    var frame = new byte[length];
                    Marshal.Copy((IntPtr)ptr, frame, 0, length);
                    lock (received) received.Add(new KeyValuePair<byte[], ulong>(frame, stamp));
                };
                Assert.Equal(0, encoder.ConfigureEncoder(500, 30, 1, 25, 1, EncoderProfile.Main));
                Assert.True(encoder.StartEncoder());
                for (int i = 0; i < Frames; i++)
                {
                    var picture = new byte[Width * Height * 3 / 2];
                    for (int p = 0; p < picture.Length; p++) picture[p] = (byte)(p * 3 + i * 20);
                    Assert.Equal(0, encoder.PutImage(picture, picture.Length, (ulong)(100 + i)));
                }
                Assert.True(encoder.StopEncoder());
                var clock = Stopwatch.StartNew();
                while (clock.ElapsedMilliseconds < 5000 && Count(received) < Frames) Thread.Sleep(10);

                var status = new EncoderStatus();
                Assert.True(encoder.GetStatusCounters(ref status));
                Assert.Equal(Frames, status.totalFrames);
                int other;
                Assert.Equal(8, encoder.GetFreeBufferCount(out other));
            }

            Assert.Equal(Frames, received.Count);
            for (int i = 0; i < Frames; i++) Assert.Equal((ulong)(100 + i), received[i].Value);
            var first = NalTypes(received[0].Key);
            Assert.Contains(7, first);   // SPS
            Assert.Contains(5, first);   // IDR slice
            Assert.Contains(1, NalTypes(received[1].Key));   // P slice
        }

        private static int Count(List<KeyValuePair<byte[], ulong>> list)
        {
            lock (list) return list.Count;
        }

        private static List<int> NalTypes(byte[] stream)
        {
            var types = new List<int>();
            for (int i = 0; i + 3 < stream.Length; i++)
                if (stream[i] == 0 && stream[i + 1] == 0 && stream[i + 2] == 1) types.Add(stream[i + 3] & 0x1F);
            return types;
        }
    }
}
