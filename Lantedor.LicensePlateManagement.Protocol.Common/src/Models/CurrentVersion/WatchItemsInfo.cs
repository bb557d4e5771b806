namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion
{
    /// <summary>
    /// Data structure representing image options for the current unit.
    /// </summary>
    public class WatchItemsInfo
    {
        /// <summary>
        /// <see cref="WatchItemsInfo"/>
        /// </summary>
        public bool TransmitLprImages { get; }

        /// <summary>
        /// <see cref="WatchItemsInfo"/>
        /// </summary>
        public bool TransmitContextImages { get; }

        public WatchItemsInfo(bool transmitLprImages, bool transmitContextImages)
        {
            TransmitLprImages = transmitLprImages;
            TransmitContextImages = transmitContextImages;
        }
    }
}
