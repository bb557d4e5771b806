/*
 * The application of type Patroller: the patroller client, with its id and the mobile Sharps it
 * knows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "PatrollerApplication")]
    public sealed class PatrollerApplication : ClientApplication
    {
        public PatrollerApplication()
        {
            SharpsAddresses = new List<MobileSharpHost>();
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public List<MobileSharpHost> SharpsAddresses { get; set; }

        public override ApplicationType Type
        {
            get
            {
                return ApplicationType.Patroller;
            }
        }

        public override object Clone()
        {
            var clone = (PatrollerApplication)base.Clone();
            clone.SharpsAddresses = SharpsAddresses.Select(h => (MobileSharpHost)h.Clone()).ToList();
            return clone;
        }
    }
}
