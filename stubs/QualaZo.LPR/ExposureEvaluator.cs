// Stand-in for the absent LPR engine (QualaZo.LPR.dll): the exposure figures the engine gives with
// each frame's result, which PlateReader's auto-exposure reads. From the grey levels: the average, the
// levels under which 1 % of the pixels lie and over which 1 % lie, over-exposure (the top 1 % is
// saturated), and the image and plate exposure qualities, -1 (black) to 1 (white) with 0 at mid
// grey. ExposureInfo's setters are internal to QualaZo.LPR.Interface, so they are set by reflection.
using System;
using System.Linq;
using System.Reflection;
using QualaZo.Common.Utilities;
using QualaZo.LPR.Interface;

namespace QualaZo.LPR.Interop
{
    internal static class ExposureEvaluator
    {
        private const float MidGrey = 128f;

        public static void Evaluate(ISimpleImage image, ImageInfo imageInfo)
        {
            if (image?.Data == null || image.Width <= 0 || image.Height <= 0)
            {
                return;
            }

            var histogram = new long[256];
            double sum = 0;
            long count = 0;
            for (int y = 0; y < image.Height; y += 2)
            {
                int row = y * image.Stride;
                for (int x = 0; x < image.Width; x += 2)
                {
                    int grey = image.Data[row + x];
                    histogram[grey]++;
                    sum += grey;
                    count++;
                }
            }
            float average = (float)(sum / count);
            int bottom1Percent = Percentile(histogram, count, 0.01);
            int top1Percent = Percentile(histogram, count, 0.99);

            var exposureInfo = imageInfo.ExposureInfo;
            Set(exposureInfo, nameof(ExposureInfo.AverageGrey), average);
            Set(exposureInfo, nameof(ExposureInfo.Bottom1PercentGrey), bottom1Percent);
            Set(exposureInfo, nameof(ExposureInfo.Top1PercentGrey), top1Percent);
            Set(exposureInfo, nameof(ExposureInfo.IsOverExposed), top1Percent >= 255);
            Set(exposureInfo, nameof(ExposureInfo.ImageExposureQuality), Quality(average));
            if (imageInfo.PlateCount > 0)
            {
                var plateQualities = imageInfo.PlateInfos.Select(p => Quality(AverageIn(image, p))).ToArray();
                Set(exposureInfo, nameof(ExposureInfo.PlateExposureQualities), plateQualities);
                foreach (var plate in imageInfo.PlateInfos)
                {
                    plate.IsOverExposed = AverageIn(image, plate) >= 250;
                }
            }
        }

        private static float Quality(float average)
        {
            return Math.Max(-1f, Math.Min(1f, (average - MidGrey) / MidGrey));
        }

        private static int Percentile(long[] histogram, long count, double share)
        {
            long target = (long)Math.Ceiling(share * count), seen = 0;
            for (int grey = 0; grey < histogram.Length; grey++)
            {
                seen += histogram[grey];
                if (seen >= target)
                {
                    return grey;
                }
            }
            return 255;
        }

        private static float AverageIn(ISimpleImage image, PlateInfo plate)
        {
            int left = Math.Max(0, plate.Left), top = Math.Max(0, plate.Top);
            int right = Math.Min(image.Width - 1, plate.Right), bottom = Math.Min(image.Height - 1, plate.Bottom);
            double sum = 0;
            long count = 0;
            for (int y = top; y <= bottom; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    sum += image.Data[y * image.Stride + x];
                    count++;
                }
            }
            return count == 0 ? 0f : (float)(sum / count);
        }

        private static void Set(ExposureInfo exposureInfo, string property, object value)
        {
            typeof(ExposureInfo).GetProperty(property, BindingFlags.Instance | BindingFlags.Public)
                .GetSetMethod(true)
                .Invoke(exposureInfo, new[] { value });
        }
    }
}
