/*
 * Keeps one transcript per application type, as <DataPath>\Transcripts\<application folder>.transcript
 * (data contract XML). A missing file gives FileNotFoundException and an unreadable one
 * SerializationException.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Configuration;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Environment;

namespace Lantedor.Updater.Shared.Services
{
    public static class TranscriptManager
    {
        private const string TranscriptsFolder = "Transcripts";
        private const string TranscriptExtension = ".transcript";

        public static Transcript CreateNew(Application application, ManifestMetadata manifestMetadata)
        {
            return new Transcript(manifestMetadata);
        }

        public static void Discard(Transcript transcript, Application application)
        {
            var path = GetTranscriptPath(application);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public static bool Exists(Application application)
        {
            return File.Exists(GetTranscriptPath(application));
        }

        /// <summary>
        /// The package of the saved transcript, or empty metadata for the application's type and
        /// version when there is none (or it can't be read).
        /// </summary>
        public static ManifestMetadata GetLatestPackageInstalled(Application application)
        {
            try
            {
                if (Exists(application))
                {
                    var metadata = OpenExisting(application).ManifestMetadata;
                    if (metadata != null)
                    {
                        return metadata;
                    }
                }
            }
            catch (SerializationException)
            {
            }

            return ManifestMetadata.BuildEmptyManifestMetadata(application.Type, application.Version);
        }

        public static Transcript OpenExisting(Application application)
        {
            var path = GetTranscriptPath(application);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("No transcript for " + application.Type, path);
            }

            using (var stream = File.OpenRead(path))
            {
                try
                {
                    return (Transcript)new DataContractSerializer(typeof(Transcript)).ReadObject(stream);
                }
                catch (XmlException e)
                {
                    throw new SerializationException(e.Message, e);
                }
            }
        }

        public static void Save(Transcript transcript, Application application)
        {
            var path = GetTranscriptPath(application);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
            {
                new DataContractSerializer(typeof(Transcript)).WriteObject(stream, transcript);
            }
        }

        private static string GetTranscriptPath(Application application)
        {
            return Path.Combine(UpdaterServiceConfiguration.DataPath, TranscriptsFolder, StoreFolderNames.GetApplicationFolder(application.Type) + TranscriptExtension);
        }
    }
}
