/*
 * WCF contract for remote control: start or stop listening for video at an address and port with a
 * compression type, and the same for audio.
 */
using System.Net;
using System.ServiceModel;
namespace NetworkVideoSnifferControl {
    [ServiceContract]
    public interface INetworkVideoSnifferControl {
        [OperationContract]
        void ListenTo(IPAddress addr, ushort port, string compressionType);
        [OperationContract]
        void Stop();
        [OperationContract]
        void ListenToAudio(IPAddress addr, ushort port);
        [OperationContract]
        void StopAudio();
    }
}
