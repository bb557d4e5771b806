using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging;
using Newtonsoft.Json;
using QualaZo.Common.Objects.PlateReader.Interface;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    /// <summary>
    /// Packs what the extension uploads as zip archives: a read (Read.json with its text, time, cameras,
    /// position, custom fields and sampling reason; its LPR and context images as JPEG; the system information
    /// taken at connection) and the system information itself (System.json and the user configuration
    /// without its sensitive values).
    /// </summary>
    public class DataPacker : IDataPacker
    {
        private const string SourceName = "UploadToCloudExtension";

        private readonly IImageCompressor m_imageCompressor;
        private readonly IFileSystem m_fileSystem;
        private readonly INonSensitiveUserConfigurationGenerator m_userConfigurationGenerator;
        private readonly ILogClient m_logClient;

        public DataPacker(IImageCompressor imageCompressor, IFileSystem fileSystem, INonSensitiveUserConfigurationGenerator userConfigurationGenerator, ILogClient logClient)
        {
            m_imageCompressor = imageCompressor;
            m_fileSystem = fileSystem;
            m_userConfigurationGenerator = userConfigurationGenerator;
            m_logClient = logClient;
        }

        public Stream Pack(ILicensePlate licensePlate, UploadToCloudExtensionSettings settings, byte[] systemInfo, SamplingReason samplingReason)
        {
            if (licensePlate == null)
            {
                return null;
            }

            var read = new
            {
                licensePlate.Guid,
                licensePlate.LprRead,
                TimeStamp = licensePlate.TimeStamp.ToUniversalTime(),
                licensePlate.LprCameraName,
                licensePlate.ContextCameraName,
                licensePlate.LongitudeX,
                licensePlate.LatitudeY,
                CustomFields = licensePlate.CustomFieldsDictionary?.ToDictionary(f => f.Key, f => f.Value.Value),
                SamplingReason = samplingReason.ToString()
            };

            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                AddEntry(archive, "Read.json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(read, Formatting.Indented)));
                AddEntry(archive, "Lpr.jpg", Jpeg(licensePlate.LprImage));
                AddEntry(archive, "Context.jpg", Jpeg(licensePlate.ContextImage));
                AddEntry(archive, "SystemInfo.zip", systemInfo);
            }

            stream.Position = 0;
            return stream;
        }

        public byte[] PackSystemInfo(IHardwareAbstraction hardwareAbstraction, string sharpOsVersion, UploadToCloudExtensionSettings extensionSettings)
        {
            var system = new Dictionary<string, string>
            {
                { "SharpOsVersion", sharpOsVersion },
                { "HardwareKind", hardwareAbstraction?.Kind },
                { "MachineName", Environment.MachineName },
                { "OsVersion", Environment.OSVersion.ToString() },
                { "Mode", extensionSettings?.Mode.ToString() },
                { "TimeSpanBetweenUploads", extensionSettings?.TimeSpanBetweenUploads.ToString("c", CultureInfo.InvariantCulture) }
            };

            string userConfiguration = null;
            try
            {
                userConfiguration = m_userConfigurationGenerator.Generate();
            }
            catch (Exception e)
            {
                m_logClient?.LogWarning(SourceName, "The user configuration could not be read for the system information.", e);
            }

            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    AddEntry(archive, "System.json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(system, Formatting.Indented)));
                    AddEntry(archive, "User.config", string.IsNullOrEmpty(userConfiguration) ? null : Encoding.UTF8.GetBytes(userConfiguration));
                }

                return stream.ToArray();
            }
        }

        private byte[] Jpeg(RawImage image)
        {
            if (image?.Data == null)
            {
                return null;
            }

            var copy = new RawImage(image);
            try
            {
                m_imageCompressor.Compress(copy, ImageFormat.Jpeg);
            }
            catch (Exception e)
            {
                m_logClient?.LogWarning(SourceName, "An image could not be compressed; it is left out.", e);
                return null;
            }

            return copy.Data.Length == copy.Size || copy.Size <= 0 ? copy.Data : copy.Data.Take(copy.Size).ToArray();
        }

        private static void AddEntry(ZipArchive archive, string name, byte[] content)
        {
            if (content == null)
            {
                return;
            }

            using (var entry = archive.CreateEntry(name).Open())
            {
                entry.Write(content, 0, content.Length);
            }
        }
    }
}
