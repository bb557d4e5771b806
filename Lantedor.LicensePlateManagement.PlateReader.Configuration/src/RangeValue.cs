/*
 * Pairs a Max and a Min of one type, unchecked.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    public class RangeValue<T>
    {
        public T Max { get; set; }

        public T Min { get; set; }
    }

}
