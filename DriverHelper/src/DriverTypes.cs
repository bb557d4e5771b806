/*
 * Device type numbers that CtlCode places in bits 16 to 31.
 */
namespace DriverHelper
{
    public enum DriverTypes : uint
    {
        VendorDriver = 65500,
        Serial = 27,
        Uart = 52301
    }
}
