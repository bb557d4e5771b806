/*
 * A Sharp in a patrol vehicle: paired with a patroller (pairing token, patroller id, the port it
 * listens to for pairing), found at an IP address, with its cameras' orientations. Its main
 * application is the plate reader.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "MobileSharpHost")]
    public sealed class MobileSharpHost : SharpHost, IEquatable<MobileSharpHost>
    {
        [DataMember]
        public CameraOrientationAssociations CameraOrientations { get; set; }

        [DataMember]
        public IPAddress IpAddress { get; set; }

        [DataMember]
        public IPEndPoint LastKnownPatrollerEndPoint { get; set; }

        [DataMember]
        public int PairingPort { get; set; }

        [DataMember]
        public Guid PairingToken { get; set; }

        [DataMember]
        public Guid PatrollerId { get; set; }

        public override Application MainApplication
        {
            get { return Applications.FirstOrDefault(a => a.Type == ApplicationType.PlateReaderServer); }
            set
            {
                if (value == null) return;
                AddApplication(value);
            }
        }

        public override HostType Type
        {
            get { return HostType.MobileSharp; }
        }

        public override object Clone()
        {
            var clone = new MobileSharpHost
            {
                SerialNumber = SerialNumber,
                Name = Name,
                CameraOrientations = CameraOrientations == null ? null : (CameraOrientationAssociations)CameraOrientations.Clone(),
                IpAddress = IpAddress,
                LastKnownPatrollerEndPoint = LastKnownPatrollerEndPoint,
                PairingPort = PairingPort,
                PairingToken = PairingToken,
                PatrollerId = PatrollerId
            };
            foreach (var application in Applications)
            {
                clone.AddApplication((Application)application.Clone());
            }
            return clone;
        }

        public override bool Equals(object obj)
        {
            var mobileSharpHost = obj as MobileSharpHost;
            return mobileSharpHost != null && base.Equals(mobileSharpHost);
        }

        public bool Equals(MobileSharpHost other)
        {
            return Equals((object)other);
        }

        public override int GetHashCode()
        {
            return typeof(MobileSharpHost).GetHashCode() ^ base.GetHashCode();
        }
    }
}
