namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models
{
    /// <summary>
    /// Relays the plate reader's recovery events to the RecoveryHub clients while subscribed.
    /// </summary>
    public interface IRecoverySubscriptionManager
    {
        void Subscribe();

        void Unsubscribe();
    }
}
