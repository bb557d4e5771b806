/*
 * Holds the serial number of a plate reader, which any caller can set.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Common.Proxy
{
    public class PlateReaderDisconnect
    {
        public string PlateReaderSerialNumber { get; set; }
    }
}
