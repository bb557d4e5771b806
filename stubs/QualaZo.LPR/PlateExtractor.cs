// Stand-in for the absent LPR engine (QualaZo.LPR.dll): the plate extractor, created by PlateReader
// through ClassFactory<IPlateExtractor>. It crops the plate's rectangle out of the 8-bit image.
using System;
using QualaZo.Common.Utilities;
using QualaZo.LPR.Interface;

namespace QualaZo.LPR.Interop
{
    internal sealed class PlateExtractor : IPlateExtractor
    {
        public void GetPlateImage(ISimpleImage SimpleImage, PlateInfo plateInfo, out int Width, out int Height, ref byte[] pixels)
        {
            int left = Math.Max(0, plateInfo.Left);
            int top = Math.Max(0, plateInfo.Top);
            int right = Math.Min(SimpleImage.Width - 1, plateInfo.Right);
            int bottom = Math.Min(SimpleImage.Height - 1, plateInfo.Bottom);
            Width = Math.Max(0, right - left + 1);
            Height = Math.Max(0, bottom - top + 1);
            if (pixels == null || pixels.Length < Width * Height)
            {
                pixels = new byte[Width * Height];
            }
            for (int row = 0; row < Height; row++)
            {
                Buffer.BlockCopy(SimpleImage.Data, (top + row) * SimpleImage.Stride + left, pixels, row * Width, Width);
            }
        }
    }
}
