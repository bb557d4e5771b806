namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// Format numbers of the HAL queries that take one (GetFirmwareVersions, GetMonitorData):
    /// format 1 answers "Name|Value" lines.
    /// </summary>
    public static class HalApiMajorVersions
    {
        public const int HalV1 = 1;
    }
}
