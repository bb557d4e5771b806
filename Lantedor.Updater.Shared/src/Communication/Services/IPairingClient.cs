using System;
using System.Net;
using System.ServiceModel;

namespace Lantedor.Updater.Shared.Communication.Services
{
    /// <summary>
    /// This interface represents callbacks sent by the Pairing Server to its clients (i.e. patrollers or sharpsimulators)
    /// </summary>
    [ServiceContract(Namespace = "http://www.vendor.example/", Name = "IPairingClient")]
    public interface IPairingClient
    {
        /// <summary>
        /// Informs the client that pairing has been initiated with a server
        /// </summary>
        /// <param name="patrollerEndPoint"></param>
        /// <param name="pairingToken"></param>
        [OperationContract(Name = "OnPairingInitiated", IsOneWay = true)]
        void OnPairingInitiated(IPEndPoint patrollerEndPoint, Guid pairingToken);
    }   
}
