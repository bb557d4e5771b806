/*
 * The redirector file (<DataPath>\Redirector.xml) tells the updater service, when it starts, to
 * start another program instead (the web updater that was installing it), and tells that program
 * where its update stood: the last event and the host the update was started for.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Lantedor.Updater.Shared.Services
{
    [Serializable]
    public sealed class ResumeInfo
    {
        public string CommandLine { get; set; }

        public Guid EventId { get; set; }

        public string Host { get; set; }

        public string Text { get; set; }
    }

    public static class Redirector
    {
        public const string RedirectorFileName = "Redirector.xml";

        public static void DeleteResumeInfo(string dataPath)
        {
            var path = Path.Combine(dataPath, RedirectorFileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// The saved information, or null when no redirection is defined.
        /// </summary>
        public static ResumeInfo GetResumeInfo(string dataPath)
        {
            var path = Path.Combine(dataPath, RedirectorFileName);
            if (!File.Exists(path))
            {
                return null;
            }

            using (var stream = File.OpenRead(path))
            {
                return (ResumeInfo)new XmlSerializer(typeof(ResumeInfo)).Deserialize(stream);
            }
        }

        public static void SaveResumeInfo(string dataPath, ResumeInfo resumeInfo)
        {
            Directory.CreateDirectory(dataPath);
            using (var stream = File.Create(Path.Combine(dataPath, RedirectorFileName)))
            {
                new XmlSerializer(typeof(ResumeInfo)).Serialize(stream, resumeInfo);
            }
        }
    }
}
