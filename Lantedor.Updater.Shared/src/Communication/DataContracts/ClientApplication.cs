/*
 * Abstract data contract that extends Application with a serialized IPEndPoint; concrete client
 * application types such as SharpOSApplication inherit it and pass the endpoint on in Clone.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [DataContract(Name = "ClientApplication", Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities")]
    [Serializable]
    public abstract class ClientApplication : Application
    {
        [DataMember]
        public IPEndPoint SecurityCenterEndPoint
        {
            get;
            set;
        }
    }
}
