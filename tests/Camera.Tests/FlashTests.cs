using System.Linq;
using FpgaFlashInterface;
using Xunit;

namespace Camera.Tests
{
    // FpgaFlashInterface's NOR flash against the file-backed flash stand-in (stubs/DeviceDrivers).
    public class FlashTests
    {
        [Fact]
        public void FlashIsErasedWrittenAndReadBack()
        {
            var flash = FpgaFlashDriverAccess.GetInstance();
            NorFlashInfo info = flash.NorScan();
            Assert.Equal("n25q128a13", info.Name);

            int address = info.Size - 2 * info.EraseSize;
            byte[] data = Enumerable.Range(0, 3 * info.PageSize).Select(i => (byte)(i * 7)).ToArray();
            flash.Erase(address, info.EraseSize);
            flash.Write(address, data, data.Length);

            Assert.Equal(data, flash.Read(address, data.Length));
            Assert.All(flash.Read(address + data.Length, info.PageSize), b => Assert.Equal(0xFF, b));
        }
    }
}
