/*
 * Simulates an LPR camera from still images on disk. The constructor finds the SIMPATH folder on
 * the first fixed drive, creating it with one sample LPR/context pair if it is absent. It then
 * loads or writes simpath.json and gathers image paths: tagged files from the image directory,
 * then every .jpg/.png in its LPR subfolder and, when context is enabled, in its Context
 * subfolder. The getters pair LPR and context entries by their position in the two lists, using
 * the inherited CurrentIndexInSequence. Frames below NbFramesCached are decoded once and kept in
 * memory, while later frames are decoded on every call into one reused field.
 */
using System;
using QualaZo.Common.Utilities.Files;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Sharp.Hal.Emulator;
using QualaZo.Common.Objects.PlateReader.Interface;
using Newtonsoft.Json;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// This simulator will load all file in the directory SIMPATH that match the following pattern: (index)-[(LPR/CONTEXT)]
    /// Exemple of existing file: "004-[LPR].jpg" , "004-[Context].jpg" , "005-[LPR].jpg" ,"005-[Context].jpg"
    /// All pair of images will be treated as a (Context + LPR) set.
    /// It will then use the set to simulate the expected behavior of a LPR camera.
    /// </summary>
    class SimulationSimpleImages : SimulationImages, IDisposable
    {
        /// <summary>
        /// Any means the folder is scanned and each file is sent to the LPR or context list by a
        /// tag in its name; Lpr and Context mean every image in the folder goes to that list.
        /// </summary>
        private enum FileKind
        {
            Any = 0,
            Lpr = 1,
            Context = 2
        }

        /// <summary>
        /// Simulation settings kept as JSON; Json.NET writes and reads these public fields, and a
        /// field missing from the file keeps its initializer value.
        /// </summary>
        class Settings
        {
            public float Fps = 15f;
            public string ImageFileDir = ".";
            /// <summary>
            /// Number of leading frames kept decoded in memory; the default 0 turns the cache off,
            /// so every frame is read from disk.
            /// </summary>
            public int NbFramesCached;
            public bool UseContext = true;

            /// <summary>
            /// Starts from defaults with ImageFileDir set to the settings file's own folder, and
            /// writes those defaults out when the file is missing. When the file exists, each
            /// loaded value replaces its default only if valid: Fps within 1 to 30, an ImageFileDir
            /// that exists, a non-negative NbFramesCached; UseContext is taken as is. Example: a
            /// file holding Fps 60 and a directory that does not exist yields Fps 15 and the
            /// settings folder.
            /// </summary>
            public static Settings TryLoad(string path)
            {
                // If we don't have a settings file, generate one with default values.
                var result = new Settings { ImageFileDir = Path.GetDirectoryName(path) };
                if (!File.Exists(path))
                {
                    using (var fileStream = new StreamWriterWithFlush(path))
                    {
                        // Serialize data to Json only with property and public field.
                        var json = JsonConvert.SerializeObject(result);
                        fileStream.Write(json);
                    }

                    return result;
                }

                // Load up previously created settings
                using (var streamReader = new StreamReader(path))
                {
                    var json = streamReader.ReadToEnd();
                    //Deserialize json data to  Settings Class 
                    var loadedSettings = JsonConvert.DeserializeObject<Settings>(json);
                    result.UseContext = loadedSettings.UseContext;
                    if (loadedSettings.Fps >= 1 && loadedSettings.Fps <= 30)
                        result.Fps = loadedSettings.Fps;

                    if (Directory.Exists(loadedSettings.ImageFileDir))
                        result.ImageFileDir = loadedSettings.ImageFileDir;

                    if (loadedSettings.NbFramesCached >= 0)
                        result.NbFramesCached = loadedSettings.NbFramesCached;
                }

                return result;
            }
        }

        /// <summary>
        /// Name of the folder where the context images are stored
        /// </summary>
        private const string ContextSubDirectoryName = "Context";
        /// <summary>
        /// Path to the folder containing the simulation files
        /// </summary>
        private const string ImageFolder = "SIMPATH";
        /// <summary>
        /// Name of the settings file for the simulations
        /// </summary>
        private const string ImageSettingsFileName = "simpath.json";
        /// <summary>
        /// Name of the folder where the LPR images are stored
        /// </summary>
        private const string LprSubDirectoryName = "LPR";

        private readonly Settings m_settings;

        /// <summary>
        /// Width of the zero-padded index in generated sample names: with 6, index 0 formats as
        /// 000000.
        /// </summary>
        private const int MaximumIndexDigits = 6;

        /// <summary>
        /// Paths to all context images available.
        /// </summary>
        private readonly List<string> m_contextImageEntries = new List<string>();

        /// <summary>
        /// Decoded context images for the first NbFramesCached frames, filled in sequence order so
        /// that position i holds frame i; disposed by this class.
        /// </summary>
        private readonly List<RawImage> m_contextImages = new List<RawImage>();

        /// <summary>
        /// Paths to all LPR images available.
        /// </summary>
        private readonly List<string> m_lprImageEntries = new List<string>();

        /// <summary>
        /// Decoded LPR images for cached frames, kept by the same position rule as m_contextImages.
        /// </summary>
        private readonly List<RawImage> m_lprImages = new List<RawImage>();

        /// <summary>
        /// Latest uncached context frame handed out; it is disposed when the next uncached frame is
        /// loaded, so a caller must not use it after its next call.
        /// </summary>
        private RawImage m_contextImage = new RawImage();
        private bool m_disposedValue;
        /// <summary>
        /// Latest uncached LPR frame handed out, with the same lifetime rule as m_contextImage.
        /// </summary>
        private RawImage m_lprImage = new RawImage();

        public SimulationSimpleImages()
        {
            var simPathDirectory = GetSimPathDirectory();

            if (!Directory.Exists(simPathDirectory))
            {
                throw new DirectoryNotFoundException(string.Format("Simulator folder missing : {0}",
                    simPathDirectory));
            }

            // Read settings from the .json file in the SIMPATH directory.
            m_settings = Settings.TryLoad(Path.Combine(simPathDirectory, ImageSettingsFileName));

            // Order matters because frames pair by list position: tagged files from the image
            // directory come first, then the contents of the subfolder, with each group sorted on
            // its own.
            LoadAllFileNames(m_settings.ImageFileDir, FileKind.Any);
            LoadAllFileNames(Path.Combine(m_settings.ImageFileDir, LprSubDirectoryName), FileKind.Lpr);
            // LPR images are required in every mode; context images are required only when
            // UseContext is set.
            if (m_lprImageEntries.Count == 0)
            {
                throw new FileNotFoundException("Cannot find LPR images in " + simPathDirectory);
            }

            if (m_settings.UseContext)
            {
                LoadAllFileNames(Path.Combine(m_settings.ImageFileDir, ContextSubDirectoryName),
                    FileKind.Context);
                if (m_contextImageEntries.Count == 0)
                {
                    throw new FileNotFoundException("Cannot find CONTEXT images in " + simPathDirectory);
                }
            }
        }

        public override float Fps => m_settings.Fps;

        /// <summary>
        /// Number of playable frames: with context, the shorter of the two lists, so surplus images
        /// in the longer list are never shown. Example: 5 LPR and 3 context files give 3.
        /// </summary>
        protected override int Count
        {
            get
            {
                if (m_settings.UseContext)
                    return Math.Min(m_contextImageEntries.Count, m_lprImageEntries.Count);

                return m_lprImageEntries.Count;
            }
        }

        /// <summary>
        /// Should the simulation use context
        /// </summary>
        public bool UseContext => m_settings.UseContext;

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposes every cached image and both current uncached frames; m_disposedValue makes
        /// later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposedValue)
            {
                if (disposing)
                {
                    foreach (var image in m_contextImages)
                    {
                        image.Dispose();
                    }

                    m_contextImages.Clear();

                    foreach (var image in m_lprImages)
                    {
                        image.Dispose();
                    }

                    m_lprImages.Clear();

                    if (m_contextImage != null)
                    {
                        m_contextImage.Dispose();
                        m_contextImage = null;
                    }

                    if (m_lprImage != null)
                    {
                        m_lprImage.Dispose();
                        m_lprImage = null;
                    }
                }

                m_disposedValue = true;
            }
        }

        /// <summary>
        /// Returns Size.Empty when context is off. Otherwise it reads the size from the cached
        /// frame when there is one; if not, it decodes the file, measures it and disposes it again,
        /// leaving the cache untouched.
        /// </summary>
        public override Size GetContextImageSize()
        {
            if (!m_settings.UseContext)
            {
                return Size.Empty;
            }

            var image = CurrentIndexInSequence < m_contextImages.Count
                ? m_contextImages[CurrentIndexInSequence]
                : null;
            if (image != null)
            {
                image = m_contextImages[CurrentIndexInSequence];
                return new Size(image.Width, image.Height);
            }

            // Simulated context captures will be brighter than real captures.
            image = LoadImage(m_contextImageEntries[CurrentIndexInSequence], CurrentImageStamp, 1, false);
            // Set the image size
            var result = new Size(image.Width, image.Height);
            image.Dispose();

            return result;
        }

        public override RawImage GetCurrentImageContext(int exposureIndex)
        {
            // Frames at or beyond NbFramesCached are decoded on every call, replacing and
            // disposing the previous uncached frame.
            if (CurrentIndexInSequence >= m_settings.NbFramesCached)
            {
                if (m_contextImage != null)
                {
                    m_contextImage.Dispose();
                }

                // Simulated context captures will be brighter than real captures.
                m_contextImage = LoadImage(m_contextImageEntries[CurrentIndexInSequence],
                    CurrentImageStamp, exposureIndex, false);
                return m_contextImage;
            }

            // The cache grows by one image at a time and LoadFileInMemory appends, so this relies
            // on cached frames first being requested in order from 0.
            if (m_contextImages.Count <= CurrentIndexInSequence)
            {
                LoadFileInMemory(m_contextImageEntries[CurrentIndexInSequence], FileKind.Context);
            }

            var result = m_contextImages[CurrentIndexInSequence];
            // The cached image is the same object on every call, so these values are overwritten
            // for anyone still holding it.
            result.ExposureIndex = exposureIndex;
            result.Stamp = CurrentImageStamp;

            return result;
        }

        /// <summary>
        /// Works like GetCurrentImageContext on the LPR lists, passing true instead of false as the
        /// last LoadImage argument.
        /// </summary>
        public override RawImage GetCurrentImageLpr(int exposureIndex)
        {
            if (CurrentIndexInSequence >= m_settings.NbFramesCached)
            {
                if (m_lprImage != null)
                {
                    m_lprImage.Dispose();
                }

                // Increase exposure to simulate an LPR Image.
                m_lprImage = LoadImage(m_lprImageEntries[CurrentIndexInSequence],
                    CurrentImageStamp, exposureIndex, true);
                return m_lprImage;
            }

            if (m_lprImages.Count <= CurrentIndexInSequence)
            {
                LoadFileInMemory(m_lprImageEntries[CurrentIndexInSequence], FileKind.Lpr);
            }

            var result = m_lprImages[CurrentIndexInSequence];
            result.ExposureIndex = exposureIndex;
            result.Stamp = CurrentImageStamp;

            return result;
        }

        /// <summary>
        /// Sizes the LPR frame from the cache when it is there, otherwise by decoding the file
        /// temporarily and disposing it.
        /// </summary>
        public override Size GetLprImageSize()
        {
            var image = CurrentIndexInSequence < m_lprImages.Count ? m_lprImages[CurrentIndexInSequence] : null;
            if (image != null)
            {
                image = m_lprImages[CurrentIndexInSequence];
                return new Size(image.Width, image.Height);
            }

            image = LoadImage(m_lprImageEntries[CurrentIndexInSequence], CurrentImageStamp, 1, true);
            // Set the image size
            var result = new Size(image.Width, image.Height);
            image.Dispose();

            return result;
        }

        /// <summary>
        /// Get and create the SIMPATH directory if it doesnt exist.
        /// </summary>
        private static string GetSimPathDirectory()
        {
            // Creates the folder and sample files only when the folder is missing, and leaves an
            // existing folder as it is. Any failure, including one while writing the sample files,
            // is rethrown as DirectoryNotFoundException without the original exception.
            var firstFixedDrive = HardwareAbstractionHelper.GetFirstFixedDrive();
            var simPathDirectory = Path.Combine(firstFixedDrive, ImageFolder);
            try
            {
                if (!Directory.Exists(simPathDirectory))
                {
                    Directory.CreateDirectory(simPathDirectory);

                    // One blank 100x100 JPEG is written twice, as 000000-image[LPR].jpg and
                    // 000000-image[CONTEXT].jpg, so a new folder gives one tagged pair that the
                    // FileKind.Any scan picks up.
                    var sampleImage = new Bitmap(100, 100);
                    using (var memoryStream = new MemoryStream())
                    {
                        sampleImage.Save(memoryStream, ImageFormat.Jpeg);
                        var indexFormat = "{0:d" + MaximumIndexDigits + "}";
                        var nameIndex = string.Format(indexFormat, 0);
                        var defaultSimImageLprPath = Path.Combine(simPathDirectory, nameIndex) + "-image[LPR].jpg";
                        var defaultSimImageContextPath = Path.Combine(simPathDirectory, nameIndex) + "-image[CONTEXT].jpg";
                        FileDirect.WriteAllBytes(defaultSimImageLprPath, memoryStream.ToArray());
                        FileDirect.WriteAllBytes(defaultSimImageContextPath, memoryStream.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                throw new DirectoryNotFoundException(
                    $"The simPath directory '{simPathDirectory}' is not found or is invalid");
            }

            return simPathDirectory;
        }

        /// <summary>
        /// A missing directory is ignored and the lists stay unchanged. Only .jpg and .png files
        /// are kept, matched case-insensitively, in sorted order.
        /// </summary>
        private void LoadAllFileNames(string directory, FileKind kind)
        {
            if (Directory.Exists(directory))
            {
                var files = Directory.GetFiles(directory);
                Array.Sort(files);

                var reorganizedFiles = new List<string>();

                foreach (var file in files)
                {
                    var extension = (Path.GetExtension(file) ?? string.Empty).ToLowerInvariant();
                    if (extension != ".jpg" && extension != ".png")
                    {
                        continue;
                    }

                    reorganizedFiles.Add(file);
                }

                if (kind == FileKind.Any)
                {
                    foreach (var file in reorganizedFiles)
                    {
                        var currentKind = kind;

                        var filename = (Path.GetFileName(file) ?? string.Empty).ToUpperInvariant();
                        // Names are upper-cased first, so tags match in any case. The context
                        // check comes first, so a name carrying both tags counts as context, and a
                        // name with neither is skipped.
                        if (filename.Contains("[CONTEXT]") || filename.Contains(" - CONTEXT"))
                        {
                            currentKind = FileKind.Context;
                        }
                        else if (filename.Contains("[LPR]") || filename.Contains(" - LPR"))
                        {
                            currentKind = FileKind.Lpr;
                        }
                        else
                        {
                            continue;
                        }

                        switch (currentKind)
                        {
                            case FileKind.Lpr:
                                m_lprImageEntries.Add(file);
                                break;
                            case FileKind.Context:
                                m_contextImageEntries.Add(file);
                                break;
                            default:
                                throw new Exception("Image simulator: Unsuported file kind provided");
                        }
                    }
                }
                else
                {
                    switch (kind)
                    {
                        case FileKind.Lpr:
                            m_lprImageEntries.AddRange(reorganizedFiles);
                            break;
                        case FileKind.Context:
                            m_contextImageEntries.AddRange(reorganizedFiles);
                            break;
                        default:
                            throw new Exception("Image simulator: Unsuported file kind provided");
                    }
                }
            }
        }

        /// <summary>
        /// Decodes one image with the current frame stamp and appends it to the cache for its kind:
        /// LPR images get 10 and true as LoadImage arguments, context images get 1 and false.
        /// </summary>
        private void LoadFileInMemory(string path, FileKind kind)
        {
            RawImage item;

            switch (kind)
            {
                case FileKind.Lpr:
                    // Simulated LPR captures will be brighter than real captures.
                    item = LoadImage(path, CurrentImageStamp, 10, true);
                    m_lprImages.Add(item);
                    break;
                case FileKind.Context:
                    // Simulated context captures will be brighter than real captures.
                    item = LoadImage(path, CurrentImageStamp, 1, false);
                    m_contextImages.Add(item);
                    break;
                default:
                    throw new Exception("Image simulator: Unsuported file kind provided");
            }
        }
    }
}
