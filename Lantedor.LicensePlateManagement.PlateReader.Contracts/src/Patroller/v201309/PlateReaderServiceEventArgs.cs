using System;
using QualaZo.Common.Objects.PlateReader.Service.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Contracts.Patroller.v201309
{
    /// <summary>
    ///     Plate reader service changed event arguments.
    /// </summary>
    public class LicensePlateReaderServiceChangedEventArgs : EventArgs
    {
        public PlateReaderServiceLicensePlate BestPlate { get; private set; }

        public LicensePlateReaderServiceChangedEventArgs(PlateReaderServiceLicensePlate bestPlate)
        {
            BestPlate = bestPlate;
        }
    }

    /// <summary>
    ///     Tire image event arguments.
    /// </summary>
    public class TireImageEventArgs : EventArgs
    {
        public TireRawImage TireImage { get; private set; }
        public string SourceUrl { get; set; }

        public TireImageEventArgs(TireRawImage image)
        {
            TireImage = image;
        }
    }


    /// <summary>
    /// Event that is fired when a client is added.
    /// </summary>
    public class ClientAddedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the added client.
        /// </summary>
        public PlateReaderClient NewClient
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the ClientAddedEventArgs class.
        /// </summary>
        /// <param name="newClient">The newly added client.</param>
        public ClientAddedEventArgs(PlateReaderClient newClient)
        {
            NewClient = newClient;
        }
    }

    /// <summary>
    /// Event that is fired when a client is removed.
    /// </summary> 
    public class ClientRemovedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the removed client.
        /// </summary>
        public PlateReaderClient RemovedClient
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the ClientRemovedEventArgs class.
        /// </summary>
        /// <param name="removedClient">The removed client.</param>
        public ClientRemovedEventArgs(PlateReaderClient removedClient)
        {
            RemovedClient = removedClient;
        }
    }
}
