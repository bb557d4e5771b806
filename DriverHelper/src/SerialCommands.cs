/*
 * Function numbers that CtlCode places in bits 2 to 13 of a serial control code.
 */
namespace DriverHelper
{
    public enum SerialCommands : uint
    {
        Send = 0,
        SetLineControl = 3,
        SetTimeouts = 7,
        SetBaud = 1,
        GetLineControl = 21,
        GetCommProperties = 22,
        GetCommModemStatus = 26,
        GetCommStatus = 27,
        Purge = 19
    }
}
