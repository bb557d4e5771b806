/*
 * What an installation did to an application's files: the package installed and, for each file,
 * whether it was updated or added, with its hash. It is saved by TranscriptManager so that the
 * installation can be rolled back from the backups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Entities
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "Transcript")]
    public sealed class Transcript
    {
        public Transcript(ManifestMetadata manifestMetadata)
        {
            ManifestMetadata = manifestMetadata;
            Entries = new List<TranscriptEntry>();
        }

        [DataMember]
        public List<TranscriptEntry> Entries { get; private set; }

        [DataMember]
        public ManifestMetadata ManifestMetadata { get; private set; }

        public void AddEntry(UpdateFile updateFile, TranscriptOperation operation)
        {
            Entries.Add(new TranscriptEntry { Hash = updateFile.Hash, Operation = operation, RelativeFilePath = updateFile.RelativeFilePath });
        }

        /// <summary>
        /// The manifest of the installed files, as they now stand in the installation folder.
        /// </summary>
        public Manifest RebuildManifest(ManifestMetadata manifestMetadata, string installationPath)
        {
            var files = Entries.Select(e => new UpdateFile(manifestMetadata, new FileInfo(Path.Combine(installationPath, e.RelativeFilePath)), installationPath));
            return new Manifest(manifestMetadata, files);
        }
    }
}
