/*
 * Time source modes written by SetTimeSource and read by GetTimeSource.
 */
namespace Lantedor.Sharp.Hal.BladeRunner
{
    public enum TimeSource
    {
        TimeSourceDisabled = 0,
        TimeSourceMaster = 1,
        TimeSourceSlaveRTC = 2,
        TimeSourceSlaveDirect = 3
    }
}
