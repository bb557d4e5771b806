using System.IO;
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.Memory;
using Xunit;

namespace Core.Tests
{
    public class MemoryTests
    {
        [Fact]
        public void ReleasedBufferIsHandedOutAgain()
        {
            using (var pool = new MemoryBufferPool("test"))
            {
                var first = pool.GetBuffer(1000, "owner");
                Assert.Equal(1, first.ReferenceCount);
                Assert.True(first.AllocatedSize >= 1000);
                first.Release();

                var second = pool.GetBuffer(900, "owner");
                Assert.Same(first, second);
                Assert.Equal(1, pool.AllocatedBuffers);

                var third = pool.GetBuffer(900, "owner");
                Assert.NotSame(second, third);
                Assert.Equal(2, pool.UsedBuffers);
            }
        }

        [Fact]
        public void BufferHeldByTwoOwnersReturnsOnLastReleaseAndCleaningDropsIdleBuffers()
        {
            using (var pool = new MemoryBufferPool("shared"))
            {
                var buffer = pool.GetBuffer(64, "first");
                buffer.AddRef();
                buffer.Release();
                Assert.Equal(0, pool.AvailableBuffers);
                buffer.Release();
                Assert.Equal(1, pool.AvailableBuffers);

                pool.CleanUnusedBuffers(true);

                Assert.Equal(0, pool.AllocatedBuffers);
                Assert.NotSame(buffer, pool.GetBuffer(64, "second"));
            }
        }

        [Fact]
        public void DebugMethodOfPoolIsInvokedThroughItsInstanceLogger()
        {
            using (var pool = new MemoryBufferPool("debugged"))
            using (var listener = new LogListener())
            {
                var loggerName = "Lantedor.Memory.MemoryBufferPool#" + LogManager.Instance.GetExistingInstanceLogger(pool).Name;
                var toggled = (string)listener.InvokeDebugMethod(loggerName, "ToggleUnreleasedBufferDetection", false);
                pool.GetBuffer(128, "camera-owner");

                var output = (string)listener.InvokeDebugMethod(loggerName, "ShowUsedBuffers", false);

                Assert.Contains("started", toggled);

                Assert.Contains("debugged", output);
                Assert.Contains("camera-owner", output);
            }
        }

        [Fact]
        public void TwelveBitsReadAcrossTwoBytesKeepTheirOrderAndLeaveTheRestPending()
        {
            using (var reader = new BitwiseBinaryReader(new MemoryStream(new byte[] { 0xAB, 0xCD })))
            {
                var bits = reader.ReadBits(12);
                var value = 0;
                for (var i = 0; i < bits.BitCount; i++)
                    value = value * 2 + (bits.Read() ? 1 : 0);

                Assert.Equal(0xABC, value);
                Assert.Equal(0xD, reader.ReadBits(4).ToByte());
            }
        }

        [Fact]
        public void ByteTakenByBitsIsNotReadAgain()
        {
            using (var reader = new BitwiseBinaryReader(new MemoryStream(new byte[] { 0x12, 0x34 })))
            {
                Assert.Equal(0x12, reader.ReadBits(8).ToByte());
                Assert.Equal(0x34, reader.ReadByte());
            }
        }
    }
}
