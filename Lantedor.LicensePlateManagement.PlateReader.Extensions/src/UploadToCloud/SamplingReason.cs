/*
 * Tells IDataPacker.Pack why a read was sampled: BestRead is 0 and Timer is 1.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    public enum SamplingReason
    {
        BestRead,
        Timer
    }
}
