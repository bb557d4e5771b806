// Stand-in for the absent LPR engine (QualaZo.LPR.dll): no OCR. A frame reaches the engine as bare
// grey pixels (the simulation imager keeps no file name on the way), so the frame is matched by its
// pixels against the simulation images (SIMPATH, or the ImageFileDir of its simpath.json, and their
// sub-folders). The plate text comes from the sidecar text file beside the matched image
// ("000001-[LPR].txt" beside "000001-[LPR].jpg"): one plate a line, "TEXT" or
// "TEXT left top width height" (the plate's place in pixels; without it the plate is the whole
// image). An image without a sidecar, or a frame that matches no image, gives no plate.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using QualaZo.Common.Utilities;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;
using Sharp.Hal.Emulator;

namespace QualaZo.LPR.Interop
{
    internal sealed class PlateRecognizer
    {
        /// <summary>Samples per side of the grid compared between a frame and an image.</summary>
        private const int GridSize = 32;

        /// <summary>Lowest correlation of the sampled grids for a frame to be that image.</summary>
        private const double MinimumCorrelation = 0.95;

        private static readonly TimeSpan RescanPeriod = TimeSpan.FromSeconds(5);

        private static readonly PlateRecognizer s_instance = new PlateRecognizer();

        private readonly object m_lock = new object();
        private readonly Dictionary<string, KnownImage> m_images = new Dictionary<string, KnownImage>(StringComparer.OrdinalIgnoreCase);
        private DateTime m_lastScan = DateTime.MinValue;

        public static PlateRecognizer Instance => s_instance;

        /// <summary>
        /// Folder holding the simulation images, found as the simulation imager finds it.
        /// </summary>
        public static string GetImageDirectory()
        {
            var simPath = Path.Combine(HardwareAbstractionHelper.GetFirstFixedDrive(), "SIMPATH");
            var settingsPath = Path.Combine(simPath, "simpath.json");
            try
            {
                if (File.Exists(settingsPath))
                {
                    var imageFileDir = (string)JObject.Parse(File.ReadAllText(settingsPath))["ImageFileDir"];
                    if (!string.IsNullOrEmpty(imageFileDir) && Directory.Exists(imageFileDir))
                    {
                        return imageFileDir;
                    }
                }
            }
            catch (Exception)
            {
                // Unreadable settings: the simulation imager then uses SIMPATH itself.
            }
            return simPath;
        }

        /// <summary>
        /// Reads the plates of a frame; the result holds none when the frame matches no image with a sidecar.
        /// </summary>
        public ImageInfo Recognize(ISimpleImage image, DateTime timeStamp, TimeSpan timeSpan, NamedRegions regions)
        {
            var imageInfo = new ImageInfo(null);
            imageInfo.Clear();
            if (image?.Data == null || image.Width <= 0 || image.Height <= 0)
            {
                imageInfo.FailureReason = "No image";
                return imageInfo;
            }

            var samples = Sample(image.Width, image.Height, (x, y) => image.Data[y * image.Stride + x]);
            KnownImage best = null;
            double bestCorrelation = MinimumCorrelation;
            foreach (var known in GetImages())
            {
                if (known.Width != image.Width || known.Height != image.Height)
                {
                    continue;
                }
                var correlation = Correlation(samples, known.Samples);
                if (correlation >= bestCorrelation)
                {
                    best = known;
                    bestCorrelation = correlation;
                }
            }

            if (best == null || best.Plates.Count == 0)
            {
                imageInfo.FailureReason = best == null ? "No known image" : "No plate";
                return imageInfo;
            }

            foreach (var plate in best.Plates)
            {
                var plateInfo = CreatePlateInfo(plate, (float)bestCorrelation, timeStamp, timeSpan, image.Width, image.Height);
                plateInfo.RegionOfInterest = FindRegion(regions, plateInfo.Rectangle);
                if (plateInfo.RegionOfInterest != null)
                {
                    imageInfo.AddOrReplacePlate(plateInfo);
                }
            }
            if (imageInfo.PlateCount == 0)
            {
                imageInfo.FailureReason = "Plate outside the regions of interest";
            }
            return imageInfo;
        }

        private static PlateInfo CreatePlateInfo(SidecarPlate plate, float score, DateTime timeStamp, TimeSpan timeSpan, int width, int height)
        {
            var rectangle = plate.Rectangle ?? new Rectangle(0, 0, width, height);
            rectangle.Intersect(new Rectangle(0, 0, width, height));
            var plateInfo = new PlateInfo(plate.Text, plate.Text, plate.Text.Select(c => score).ToArray())
            {
                TimeStamp = timeStamp,
                TimeSpan = timeSpan,
                ConfidenceScore = score * 100,
                Left = rectangle.Left,
                Top = rectangle.Top,
                Right = rectangle.Right - 1,
                Bottom = rectangle.Bottom - 1,
                BorderType = BorderType.FoundLeftBorder | BorderType.FoundRightBorder,
            };
            plateInfo.WholePlateCornersInSourceImage = new[]
            {
                new Point2d(rectangle.Left, rectangle.Top),
                new Point2d(rectangle.Right, rectangle.Top),
                new Point2d(rectangle.Right, rectangle.Bottom),
                new Point2d(rectangle.Left, rectangle.Bottom),
            };
            return plateInfo;
        }

        /// <summary>
        /// Name of the region holding the plate's centre: "" without regions, null when outside them all.
        /// </summary>
        private static string FindRegion(NamedRegions regions, Rectangle plate)
        {
            if (regions == null || regions.Count == 0)
            {
                return string.Empty;
            }
            var centre = new Point(plate.Left + plate.Width / 2, plate.Top + plate.Height / 2);
            foreach (var region in regions.Dictionary)
            {
                if (region.Value != null && region.Value.Length >= 3 && Polygon.Contains(region.Value, centre))
                {
                    return region.Key;
                }
            }
            return null;
        }

        private List<KnownImage> GetImages()
        {
            lock (m_lock)
            {
                if (DateTime.UtcNow - m_lastScan >= RescanPeriod)
                {
                    m_lastScan = DateTime.UtcNow;
                    Scan(GetImageDirectory());
                }
                return m_images.Values.ToList();
            }
        }

        private void Scan(string directory)
        {
            if (!Directory.Exists(directory))
            {
                m_images.Clear();
                return;
            }

            var files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (var gone in m_images.Keys.Except(files, StringComparer.OrdinalIgnoreCase).ToList())
            {
                m_images.Remove(gone);
            }

            foreach (var file in files)
            {
                var sidecar = Path.ChangeExtension(file, ".txt");
                var imageTime = File.GetLastWriteTimeUtc(file);
                var sidecarTime = File.Exists(sidecar) ? File.GetLastWriteTimeUtc(sidecar) : DateTime.MinValue;
                if (m_images.TryGetValue(file, out var known) && known.ImageTime == imageTime && known.SidecarTime == sidecarTime)
                {
                    continue;
                }
                try
                {
                    m_images[file] = Load(file, imageTime, sidecar, sidecarTime);
                }
                catch (Exception)
                {
                    // Not an image System.Drawing can read: it can match no frame.
                    m_images.Remove(file);
                }
            }
        }

        private static KnownImage Load(string file, DateTime imageTime, string sidecar, DateTime sidecarTime)
        {
            using (var bitmap = new Bitmap(file))
            {
                var known = new KnownImage
                {
                    Width = bitmap.Width,
                    Height = bitmap.Height,
                    ImageTime = imageTime,
                    SidecarTime = sidecarTime,
                    Samples = Sample(bitmap.Width, bitmap.Height, (x, y) =>
                    {
                        var colour = bitmap.GetPixel(x, y);
                        return (colour.R * 299 + colour.G * 587 + colour.B * 114) / 1000;
                    }),
                };
                if (sidecarTime != DateTime.MinValue)
                {
                    known.Plates.AddRange(File.ReadAllLines(sidecar).Select(ParseSidecarLine).Where(p => p != null));
                }
                return known;
            }
        }

        private static SidecarPlate ParseSidecarLine(string line)
        {
            var fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length == 0)
            {
                return null;
            }
            var plate = new SidecarPlate { Text = fields[0] };
            if (fields.Length >= 5
                && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var left)
                && int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var top)
                && int.TryParse(fields[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width)
                && int.TryParse(fields[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
            {
                plate.Rectangle = new Rectangle(left, top, width, height);
            }
            return plate;
        }

        private static double[] Sample(int width, int height, Func<int, int, int> grey)
        {
            var samples = new double[GridSize * GridSize];
            for (int row = 0; row < GridSize; row++)
            {
                int y = (2 * row + 1) * height / (2 * GridSize);
                for (int column = 0; column < GridSize; column++)
                {
                    int x = (2 * column + 1) * width / (2 * GridSize);
                    samples[row * GridSize + column] = grey(x, y);
                }
            }
            return samples;
        }

        /// <summary>
        /// Pearson correlation of two sample grids; two flat grids correlate when their levels are close.
        /// </summary>
        private static double Correlation(double[] a, double[] b)
        {
            double meanA = a.Average(), meanB = b.Average();
            double covariance = 0, varianceA = 0, varianceB = 0;
            for (int i = 0; i < a.Length; i++)
            {
                covariance += (a[i] - meanA) * (b[i] - meanB);
                varianceA += (a[i] - meanA) * (a[i] - meanA);
                varianceB += (b[i] - meanB) * (b[i] - meanB);
            }
            const double flat = 1.0;
            if (varianceA / a.Length < flat || varianceB / b.Length < flat)
            {
                return varianceA / a.Length < flat && varianceB / b.Length < flat && Math.Abs(meanA - meanB) < 4 ? 1.0 : 0.0;
            }
            return covariance / Math.Sqrt(varianceA * varianceB);
        }

        private sealed class KnownImage
        {
            public int Width;
            public int Height;
            public DateTime ImageTime;
            public DateTime SidecarTime;
            public double[] Samples;
            public readonly List<SidecarPlate> Plates = new List<SidecarPlate>();
        }

        private sealed class SidecarPlate
        {
            public string Text;
            public Rectangle? Rectangle;
        }
    }

    internal static class Polygon
    {
        /// <summary>
        /// Even-odd rule: whether the point lies inside the polygon.
        /// </summary>
        public static bool Contains(IList<Point> vertices, Point point)
        {
            bool inside = false;
            for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
            {
                if ((vertices[i].Y > point.Y) != (vertices[j].Y > point.Y)
                    && point.X < (double)(vertices[j].X - vertices[i].X) * (point.Y - vertices[i].Y) / (vertices[j].Y - vertices[i].Y) + vertices[i].X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Twice the signed area (shoelace formula).
        /// </summary>
        public static long DoubleArea(IList<Point> vertices)
        {
            long area = 0;
            for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
            {
                area += (long)vertices[j].X * vertices[i].Y - (long)vertices[i].X * vertices[j].Y;
            }
            return area;
        }
    }
}
