/*
 * An update package: its metadata and the files it holds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "Manifest")]
    public sealed class Manifest
    {
        public Manifest(ManifestMetadata metadata, IEnumerable<UpdateFile> files)
        {
            Metadata = metadata;
            Files = new List<UpdateFile>(files ?? new UpdateFile[0]);
        }

        [DataMember]
        public ManifestMetadata Metadata { get; private set; }

        [DataMember]
        public IList<UpdateFile> Files { get; private set; }
    }
}
