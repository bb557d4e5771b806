namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models
{
    /// <summary>
    /// Relays the speed estimation calibration events to the SpeedEstimationHub clients while subscribed.
    /// </summary>
    public interface ISpeedEstimationSubscriptionManager
    {
        void Subscribe();

        void Unsubscribe();
    }
}
