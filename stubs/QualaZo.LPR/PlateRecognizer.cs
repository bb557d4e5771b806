// Stand-in for the absent LPR engine (QualaZo.LPR.dll): no OCR. A frame reaches the engine as bare
// grey pixels (the simulation imager keeps no file name on the way), so the frame is matched by its
// pixels against the simulation images, at their size or drawn at a camera sensor's (SIMPATH, or the
// ImageFileDir of its simpath.json, and their sub-folders). The plate text comes from the sidecar text file beside the matched image
// ("000001-[LPR].txt" beside "000001-[LPR].jpg"): one plate a line, "TEXT" or
// "TEXT left top width height" (the plate's place in pixels; without it the plate is the whole
// image). An image without a sidecar, or a frame that matches no image, gives no plate.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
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

        /// <summary>
        /// Lowest share of the frame's sampled grey levels that a linear mix of the image's red, green
        /// and blue samples must explain (R squared) for the frame to be that image; the mix fits
        /// whatever grey conversion, gain and offset the imager applied.
        /// </summary>
        private const double MinimumFit = 0.95;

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

            // The sampled grid shortlists the images the frame may be; when several fit (images that
            // differ only in a small area, such as the plate), the one whose fitted mix leaves the
            // smallest error over every pixel is the frame's.
            var samples = Sample(image.Width, image.Height, (x, y) => image.Data[y * image.Stride + x]);
            var shortlist = new List<Tuple<KnownImage, double[], double>>();
            KnownImage best = null;
            double bestFit = 0;
            foreach (var known in GetImages())
            {
                // A camera's frame may show the image at the sensor's size: the same shape is enough.
                if (known.Width * image.Height != known.Height * image.Width)
                {
                    continue;
                }
                var fit = Fit(samples, known, out var weights);
                if (fit >= MinimumFit)
                {
                    shortlist.Add(Tuple.Create(known, weights, fit));
                    if (fit > bestFit)
                    {
                        best = known;
                        bestFit = fit;
                    }
                }
            }
            if (shortlist.Count > 1)
            {
                var closest = shortlist.OrderBy(c => PixelError(image, c.Item1, c.Item2)).First();
                best = closest.Item1;
                bestFit = closest.Item3;
            }

            if (best == null || best.Plates.Count == 0)
            {
                imageInfo.FailureReason = best == null ? "No known image" : "No plate";
                return imageInfo;
            }

            foreach (var plate in best.Plates)
            {
                var plateInfo = CreatePlateInfo(plate, (float)bestFit, timeStamp, timeSpan, image.Width, image.Height, (double)image.Width / best.Width);
                var region = FindRegion(regions, plateInfo.Rectangle);
                if (region != null)
                {
                    plateInfo.RegionOfInterest = region;
                    imageInfo.AddOrReplacePlate(plateInfo);
                }
            }
            if (imageInfo.PlateCount == 0)
            {
                imageInfo.FailureReason = "Plate outside the regions of interest";
            }
            return imageInfo;
        }

        private static PlateInfo CreatePlateInfo(SidecarPlate plate, float score, DateTime timeStamp, TimeSpan timeSpan, int width, int height, double scale)
        {
            var rectangle = plate.Rectangle.HasValue
                ? Rectangle.Round(new RectangleF((float)(plate.Rectangle.Value.X * scale), (float)(plate.Rectangle.Value.Y * scale), (float)(plate.Rectangle.Value.Width * scale), (float)(plate.Rectangle.Value.Height * scale)))
                : new Rectangle(0, 0, width, height);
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
                int width = bitmap.Width, height = bitmap.Height;
                var known = new KnownImage
                {
                    Width = width,
                    Height = height,
                    ImageTime = imageTime,
                    SidecarTime = sidecarTime,
                    RedPixels = new byte[width * height],
                    GreenPixels = new byte[width * height],
                    BluePixels = new byte[width * height],
                };
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                try
                {
                    var row = new byte[data.Stride];
                    for (int y = 0; y < height; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                        for (int x = 0; x < width; x++)
                        {
                            known.BluePixels[y * width + x] = row[3 * x];
                            known.GreenPixels[y * width + x] = row[3 * x + 1];
                            known.RedPixels[y * width + x] = row[3 * x + 2];
                        }
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
                known.Red = Sample(width, height, (x, y) => known.RedPixels[y * width + x]);
                known.Green = Sample(width, height, (x, y) => known.GreenPixels[y * width + x]);
                known.Blue = Sample(width, height, (x, y) => known.BluePixels[y * width + x]);
                if (sidecarTime != DateTime.MinValue)
                {
                    known.Plates.AddRange(File.ReadAllLines(sidecar).Select(ParseSidecarLine).Where(p => p != null));
                }
                return known;
            }
        }

        /// <summary>
        /// Mean squared difference over every pixel between the frame and the image's mix.
        /// </summary>
        private static double PixelError(ISimpleImage image, KnownImage known, double[] weights)
        {
            double error = 0;
            for (int y = 0; y < image.Height; y++)
            {
                int row = y * image.Stride, knownRow = y * known.Height / image.Height * known.Width;
                for (int x = 0; x < image.Width; x++)
                {
                    int i = knownRow + x * known.Width / image.Width;
                    double difference = image.Data[row + x]
                        - (weights[0] * known.RedPixels[i] + weights[1] * known.GreenPixels[i] + weights[2] * known.BluePixels[i] + weights[3]);
                    error += difference * difference;
                }
            }
            return error / ((double)image.Width * image.Height);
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
        /// R squared of the least-squares fit grey = a.red + b.green + c.blue + d over the samples.
        /// A flat frame fits only a flat image of about the same level.
        /// </summary>
        private static double Fit(double[] grey, KnownImage known, out double[] weights)
        {
            int n = grey.Length;
            var columns = new[] { known.Red, known.Green, known.Blue, null };
            var normal = new double[4, 5];
            for (int i = 0; i < n; i++)
            {
                var row = new[] { known.Red[i], known.Green[i], known.Blue[i], 1.0 };
                for (int j = 0; j < 4; j++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        normal[j, k] += row[j] * row[k];
                    }
                    normal[j, 4] += row[j] * grey[i];
                }
            }
            for (int j = 0; j < 4; j++)
            {
                // A small ridge keeps the system solvable when channels are equal (grey images) or flat.
                normal[j, j] += 1e-6 * n;
            }
            weights = Solve(normal);

            double mean = grey.Average(), total = 0, residual = 0;
            for (int i = 0; i < n; i++)
            {
                double predicted = weights[0] * known.Red[i] + weights[1] * known.Green[i] + weights[2] * known.Blue[i] + weights[3];
                residual += (grey[i] - predicted) * (grey[i] - predicted);
                total += (grey[i] - mean) * (grey[i] - mean);
            }
            if (total < n)
            {
                bool imageFlat = columns.Take(3).All(c => Variance(c) < 1);
                return imageFlat && Math.Abs(mean - (known.Red.Average() + known.Green.Average() + known.Blue.Average()) / 3) < 8 ? 1.0 : 0.0;
            }
            return 1 - residual / total;
        }

        private static double Variance(double[] values)
        {
            double mean = values.Average();
            return values.Sum(v => (v - mean) * (v - mean)) / values.Length;
        }

        /// <summary>
        /// Gauss-Jordan elimination with partial pivoting of a 4x4 system (last column: right-hand side).
        /// </summary>
        private static double[] Solve(double[,] system)
        {
            const int size = 4;
            for (int column = 0; column < size; column++)
            {
                int pivot = column;
                for (int row = column + 1; row < size; row++)
                {
                    if (Math.Abs(system[row, column]) > Math.Abs(system[pivot, column]))
                    {
                        pivot = row;
                    }
                }
                for (int k = 0; k <= size; k++)
                {
                    var swap = system[column, k];
                    system[column, k] = system[pivot, k];
                    system[pivot, k] = swap;
                }
                for (int row = 0; row < size; row++)
                {
                    if (row != column && system[column, column] != 0)
                    {
                        double factor = system[row, column] / system[column, column];
                        for (int k = column; k <= size; k++)
                        {
                            system[row, k] -= factor * system[column, k];
                        }
                    }
                }
            }
            var solution = new double[size];
            for (int row = 0; row < size; row++)
            {
                solution[row] = system[row, row] == 0 ? 0 : system[row, size] / system[row, row];
            }
            return solution;
        }

        private sealed class KnownImage
        {
            public int Width;
            public int Height;
            public DateTime ImageTime;
            public DateTime SidecarTime;
            public byte[] RedPixels;
            public byte[] GreenPixels;
            public byte[] BluePixels;
            public double[] Red;
            public double[] Green;
            public double[] Blue;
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
