using System;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry;
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.Common.Objects.PlateReader.Service.Interface;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;
using Xunit;

namespace LpmCommon.Tests
{
    public class DataMapperTests
    {
        [Fact]
        public void A_read_maps_to_its_wcf_contract()
        {
            var time = new DateTime(2026, 12, 18, 10, 0, 0, DateTimeKind.Utc);
            var jpeg = new byte[] { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
            var plate = new LicensePlate("Lpr Camera", "Context Camera")
            {
                LprRead = "ABC123",
                TimeStamp = time,
                Left = 10, Right = 90, Top = 20, Bottom = 40,
                ContextBoundary = new Rectangle2d(new Point2d(12.7, 30.2), new Point2d(200.9, 150.5)),
                LprImage = new RawImage(640, 480, ImageColorFormat.NV12, jpeg, true, new ImageStamp(time)) { ExposureIndex = 3 }
            };
            plate.CustomFieldsDictionary.Add("State Name", new CustomField("QC", 0.9f));

            var contract = DataMapper.ConvertLicensePlateToPlateReaderServiceLicensePlate(plate);

            Assert.Equal("ABC123", contract.LprRead);
            Assert.Equal("QC", contract.State);
            Assert.Equal("QC", contract.CustomFields["State Name"]);
            Assert.Equal(time, contract.Timestamp);
            Assert.Equal(new[] { 10, 90, 20, 40 }, new[] { contract.Left, contract.Right, contract.Top, contract.Bottom });
            Assert.Equal(new[] { 12, 200, 30, 150 }, new[] { contract.ContextLeft, contract.ContextRight, contract.ContextTop, contract.ContextBottom });
            Assert.Null(contract.ContextImage);
            Assert.Equal(jpeg, contract.LprImage.Data);
            Assert.True(contract.LprImage.IsCompressed);
            Assert.Equal(3, contract.LprImage.ExposureIndex);
            Assert.Equal(PlateReaderServiceRawImage.ColourFormatType.RGB, contract.LprImage.ColourFormat);

            Assert.Equal("-", DataMapper.ConvertLicensePlateToPlateReaderServiceLicensePlate(new LicensePlate("Lpr Camera", "Context Camera")).State);
        }

        [Fact]
        public void A_compressed_contract_image_uncompresses_to_the_size_of_its_pixels()
        {
            var pixels = new byte[4 * 3 * 3];
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = (byte)(i * 7);
            }
            var image = new RawImage(4, 3, ImageColorFormat.RGB, pixels, false, new ImageStamp(DateTime.Now));
            image.Compress(RawImage.CompressedImageFormatType.Png);
            var contract = DataMapper.ConvertRawImageToPlateReaderServiceRawImage(image);

            Assert.True(contract.Uncompress());

            Assert.Equal(pixels, contract.Data);
            Assert.Equal(pixels.Length, contract.Size);
        }
    }
}
