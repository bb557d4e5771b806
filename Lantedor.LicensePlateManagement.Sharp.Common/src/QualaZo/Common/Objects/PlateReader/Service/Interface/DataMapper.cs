/*
 * Translates camera descriptions, plate reads, raw images and enumeration values between the
 * camera-side interface types and the plate-reader service types, in both directions. Every enum
 * conversion matches members by name rather than by number, going through Enum.GetName and then
 * Enum.Parse, so both enums must share member names. Object conversions return null for null
 * input. The plate conversion sends each of its three images through the raw-image converter.
 * Outgoing images get a service colour format that depends on whether they are compressed, and a
 * separate path builds tire images, trimming compressed data to the reported size. No state is
 * kept, so the static methods can be called in any order.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using System;
using System.Linq;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
    /// <summary>
    /// Static class to help convert between real data structures and service data structures
    /// </summary>
    public static class DataMapper
    {
        /// <summary>
        /// Converts a QualaZo.Common.Objects.PlateReader.Interface.CameraInfo object to a Service.CameraInfo object
        /// </summary>
        /// <param name="cameraInfo"></param>
        /// <returns></returns>
        public static PlateReaderServiceCameraInfo ConvertCameraInfoToPlateReaderServiceCameraInfo(CameraInfo cameraInfo)
        {
            // A null camera description maps to null rather than to an empty service object.
            if (cameraInfo == null)
            {
                return null;
            }

            // Purpose is translated by member name. The sixth constructor argument is always false
            // here, and the exposures array is passed as whatever
            // ClonedExposuresArrayToUseForExtensionOnly returns, with no further copy made in this
            // method.
            return new PlateReaderServiceCameraInfo(
                cameraInfo.Name,
                ConvertCameraPurposeToCameraPurposeType(cameraInfo.Purpose),
                cameraInfo.Width,
                cameraInfo.Height,
                cameraInfo.IsColour,
                false,
                cameraInfo.ContextCameraName,
                cameraInfo.TireCameraName,
                cameraInfo.ClonedExposuresArrayToUseForExtensionOnly);
        }

        /// <summary>
        /// Converts a LicensePlate object to a PlateReaderServiceLicensePlate.
        /// </summary>
        /// <param name="licensePlate">LicensePlate object to be converted</param>
        /// <returns>PlateReaderServiceLicensePlate object</returns>
        public static PlateReaderServiceLicensePlate ConvertLicensePlateToPlateReaderServiceLicensePlate(ILicensePlate licensePlate)
        {
            // A null plate maps to null before any of its members are read.
            if (licensePlate == null)
            {
                return null;
            }

            //Initialize state to a default value
            var state = "-";

            QualaZo.LPR.Interface.CustomField stateCustomField;
            // The state comes only from the custom field keyed exactly "State Name"; if that key
            // is absent the state stays "-". CustomFieldsDictionary must not be null, because
            // TryGetValue is called on it directly.
            if (licensePlate.CustomFieldsDictionary.TryGetValue("State Name", out stateCustomField))
            {
                state = stateCustomField.Value;
            }

            // The plate box edges are passed as given. The context boundary corners are cast to
            // int and passed in the same order as the plate box edges before them. If the points
            // hold fractional values, the cast truncates toward zero, so 12.7 becomes 12. Each
            // image goes through ConvertRawImageToPlateReaderServiceRawImage, so a missing image
            // stays null. State and ContextImageAssociationReliable are set after construction.
            return new PlateReaderServiceLicensePlate(
                licensePlate.TimeStamp,
                licensePlate.LprRead,
                licensePlate.SourceUrl,
                licensePlate.LprCameraName,
                licensePlate.ContextCameraName,
                licensePlate.Left,
                licensePlate.Right,
                licensePlate.Top,
                licensePlate.Bottom,
                (int)licensePlate.ContextBoundary.P1.X,
                (int)licensePlate.ContextBoundary.P2.X,
                (int)licensePlate.ContextBoundary.P1.Y,
                (int)licensePlate.ContextBoundary.P2.Y,
                ConvertRawImageToPlateReaderServiceRawImage(licensePlate.LprImage),
                ConvertRawImageToPlateReaderServiceRawImage(licensePlate.ContextImage),
                ConvertRawImageToPlateReaderServiceRawImage(licensePlate.LprSubImage),
                licensePlate.CustomFieldsDictionary)
            {
                State = state,
                ContextImageAssociationReliable = licensePlate.ContextImageAssociationReliable
            };
        }

        /// <summary>
        /// Converts between an QualaZo.Common.Objects.PlateReader.Interface.LprAssociatedType value and an QualaZo.Common.Objects.PlateReader.Service.Interface.PlateReaderServiceLprAssociatedType value.
        /// </summary>
        /// <param name="lprAssociated">QualaZo.Common.Objects.PlateReader.Interface.LprAssociatedType value to convert.</param>
        /// <returns>An QualaZo.Common.Objects.PlateReader.Service.Interface.PlateReaderServiceLprAssociatedType value.</returns>
        public static PlateReaderServiceLprAssociatedType ConvertLprAssociatedToPlateReaderServiceLprAssociated(LprAssociatedType lprAssociated)
        {
            // Matching is by member name, not numeric value: a source member named X becomes the
            // service member named X even if their numbers differ. If the value has no name in the
            // source enum, Enum.GetName returns null and Enum.Parse throws. A name missing from
            // the target enum throws ArgumentException.
            return (PlateReaderServiceLprAssociatedType)Enum.Parse(typeof(PlateReaderServiceLprAssociatedType),
                               Enum.GetName(typeof(LprAssociatedType), lprAssociated));
        }

        /// <summary>
        /// Converts between an QualaZo.Common.Objects.PlateReader.Interface.PixelAverageType value and an QualaZo.Common.Objects.PlateReader.Service.Interface.PlateReaderServicePixelAverageType value.
        /// </summary>
        /// <param name="pixelAverage">QualaZo.Common.Objects.PlateReader.Interface.PixelAverageType value to convert.</param>
        /// <returns>An QualaZo.Common.Objects.PlateReader.Service.Interface.PlateReaderServicePixelAverageType value.</returns>
        public static PlateReaderServicePixelAverageType ConvertPixelAverageToPlateReaderServicePixelAverage(PixelAverageType pixelAverage)
        {
            // Uses the same name-based mapping and failure cases as the LprAssociated conversion,
            // applied to pixel averaging.
            return (PlateReaderServicePixelAverageType)Enum.Parse(typeof(PlateReaderServicePixelAverageType),
                               Enum.GetName(typeof(PixelAverageType), pixelAverage));
        }

        /// <summary>
        /// Converts a Service.CameraInfo object to a QualaZo.Common.Objects.PlateReader.Interface.CameraInfo object
        /// </summary>
        /// <param name="cameraInfo"></param>
        /// <returns></returns>
        public static CameraInfo ConvertPlateReaderServiceCameraInfoToCameraInfo(PlateReaderServiceCameraInfo cameraInfo)
        {
            // A null service camera maps to null.
            if (cameraInfo == null)
            {
                return null;
            }

            // Only ContextCameraName, IsColour and Purpose are filled in. Name, Width, Height,
            // TireCameraName and the exposure array on the service object are not copied, so a
            // round trip through both camera converters does not carry them back.
            return new CameraInfo
            {
                ContextCameraName = cameraInfo.ContextCameraName,
                IsColour = cameraInfo.IsColour,
                Purpose = ConvertCameraPurposeTypeToCameraPurpose(cameraInfo.Purpose)
            };
        }

        /// <summary>
        /// Convert between an QualaZo.Common.Objects.PlateReader.Service.Interface.PlateReaderServiceLprAssociatedType value and an QualaZo.Common.Objects.PlateReader.Interface.LprAssociatedType value.
        /// </summary>
        /// <param name="lprAssociated">QualaZo.Common.Objects.PlateReader.Service.Interface.PlateReaderServiceLprAssociatedType value to convert.</param>
        /// <returns>An QualaZo.Common.Objects.PlateReader.Interface.LprAssociatedType</returns>
        public static LprAssociatedType ConvertPlateReaderServiceLprAssociatedToLprAssociated(PlateReaderServiceLprAssociatedType lprAssociated)
        {
            // Performs the reverse of ConvertLprAssociatedToPlateReaderServiceLprAssociated and
            // also matches by member name, so both directions succeed only when the two enums list
            // the same names.
            return (LprAssociatedType)Enum.Parse(typeof(LprAssociatedType),
                               Enum.GetName(typeof(PlateReaderServiceLprAssociatedType), lprAssociated));
        }

        /// <summary>
        /// Convert between an QualaZo.Common.Objects.PlateReader.Service.Interface.PlateReaderServicePixelAverageType value and an QualaZo.Common.Objects.PlateReader.Interface.PixelAverageType value.
        /// </summary>
        /// <param name="pixelAverage">QualaZo.Common.Objects.PlateReader.Service.Interface.PlateReaderServicePixelAverageType value to convert.</param>
        /// <returns>An QualaZo.Common.Objects.PlateReader.Interface.PixelAverageType</returns>
        public static PixelAverageType ConvertPlateReaderServicePixelAverageToPixelAverage(PlateReaderServicePixelAverageType pixelAverage)
        {
            // Performs the reverse name-based mapping for pixel averaging, with the same
            // exceptions when a name has no match.
            return (PixelAverageType)Enum.Parse(typeof(PixelAverageType),
                               Enum.GetName(typeof(PlateReaderServicePixelAverageType), pixelAverage));
        }

        /// <summary>
        /// Convert between an QualaZo.Common.Objects.PlateReader.Service.Interface.PlateReaderServiceRateType value and an QualaZo.Common.Objects.PlateReader.Interface.RateType value.
        /// </summary>
        /// <param name="rate">QualaZo.Common.Objects.PlateReader.Service.Interface.PlateReaderServiceRateType value to convert.</param>
        /// <returns>An QualaZo.Common.Objects.PlateReader.Interface.RateType</returns>
        public static RateType ConvertPlateReaderServiceRateToRate(PlateReaderServiceRateType rate)
        {
            // Maps the service rate back by member name. A service value whose name has no member
            // in RateType throws.
            return (RateType)Enum.Parse(typeof(RateType),
                               Enum.GetName(typeof(PlateReaderServiceRateType), rate));
        }

        /// <summary>
        /// Converts a PlateReaderServiceRawImage object to a RawImage object
        /// </summary>
        /// <param name="image">PlateReaderServiceRawImage image to be converted</param>
        /// <returns>RawImage object</returns>
        public static RawImage ConvertPlateReaderServiceRawImageToRawImage(PlateReaderServiceRawImage image)
        {
            //If the image given is null return null
            if (image == null)
            {
                return null;
            }

            // The service timestamp is wrapped in a new ImageStamp, which the RawImage constructor
            // takes instead of the plain timestamp.
            var stamp = new ImageStamp(image.Timestamp);

            // The colour format maps back by name. The service image's bits per pixel and size are
            // not passed on, and ExposureIndex is assigned after construction.
            return new RawImage(image.Width, image.Height,
                ConvertColourFormatTypeToColourFormat(image.ColourFormat),
                image.Data, image.IsCompressed, stamp)
            {
                ExposureIndex = image.ExposureIndex
            };
        }

        /// <summary>
        /// Converts between an QualaZo.Common.Objects.PlateReader.Interface.RateType value and an QualaZo.Common.Objects.PlateReader.Service.Interface.PlateReaderServiceRateType value.
        /// </summary>
        /// <param name="rate">QualaZo.Common.Objects.PlateReader.Interface.RateType value to convert.</param>
        /// <returns>An QualaZo.Common.Objects.PlateReader.Service.Interface.PlateReaderServiceRateType value.</returns>
        public static PlateReaderServiceRateType ConvertRateToPlateReaderServiceRate(RateType rate)
        {
            // Maps a rate to the service enum by member name, the reverse of
            // ConvertPlateReaderServiceRateToRate.
            return (PlateReaderServiceRateType)Enum.Parse(typeof(PlateReaderServiceRateType),
                               Enum.GetName(typeof(RateType), rate));
        }

        /// <summary>
        /// Converts a RawImage object to a PlateReaderServiceRawImage object
        /// </summary>
        /// <param name="image">RawImage image to be converted</param>
        /// <returns>PlateReaderServiceRawImage object</returns>
        public static PlateReaderServiceRawImage ConvertRawImageToPlateReaderServiceRawImage(RawImage image)
        {
            //If the image given is null return null
            if (image == null)
            {
                return null;
            }

            // The service colour format depends on both the format and the compression flag. The
            // byte array is handed over as the same reference, not copied here.
            return new PlateReaderServiceRawImage(image.Width, image.Height,
                ConvertColourFormatToColourFormatType(image.ColorFormat, image.IsCompressed), image.BitPerPixel,
                image.Data, image.Size, image.TimeStamp, image.IsCompressed, image.ExposureIndex);
        }

        /// <summary>
        /// Converts a RawImage object to a PlateReaderServiceRawImage object
        /// </summary>
        /// <param name="image">RawImage image to be converted</param>
        /// <param name="data">Replacement image data</param>
        /// <returns>PlateReaderServiceRawImage object</returns>
        public static PlateReaderServiceRawImage ConvertRawImageToPlateReaderServiceRawImage(RawImage image, byte[] data)
        { 
            //If the image given is null return null
            if (image == null)
            {
                return null;
            }

            // Behaves like the single-argument overload except that data replaces image.Data.
            // Size, timestamp and every other field still come from image.
            return new PlateReaderServiceRawImage(image.Width, image.Height,
                ConvertColourFormatToColourFormatType(image.ColorFormat, image.IsCompressed), image.BitPerPixel,
                data, image.Size, image.TimeStamp, image.IsCompressed, image.ExposureIndex);
        }

        /// <summary>
        /// Builds a TireRawImage from a camera image, carrying over size, colour flag, compression
        /// flag, stride and timestamp. It returns null for null input.
        /// </summary>
        public static TireRawImage ConvertRawImageToTireRawImage(RawImage image)
        { 
            //If the image given is null return null
            if (image == null)
            {
                return null;
            }

            // Uncompressed images share the caller's byte array with the result, so a later change
            // to either array is seen through both.
            var outputData = image.Data;
            if (image.IsCompressed)
            {
                // For now, only for Level 1 Close Support we copy the Data for Jpeg compressed images.
                // Outputting the Data *Unchanged* to File doesn't work because the Images are Stored on the Disk as a fixed size Rectangular %Jpeg* File.
                outputData = new byte[image.Size];
                // Only the first image.Size bytes are kept. For example, a 500,000-byte buffer
                // with Size 120,000 yields a 120,000-byte array. BlockCopy throws if Data is
                // shorter than Size.
                Buffer.BlockCopy(image.Data, 0, outputData, 0, outputData.Length);
            }

            var tireRawImage = new TireRawImage
            {
                Data = outputData,
                Height = image.Height,
                Width = image.Width,
                IsColour = image.IsColour,
                IsCompressed = image.IsCompressed,
                Stride = image.Stride,
                Timestamp = image.TimeStamp
            };

            return tireRawImage;
        }

        /// <summary>
        /// Maps the camera purpose to the service enum by name, and throws like the public enum
        /// converters when a name has no match.
        /// </summary>
        private static PlateReaderServiceCameraPurposeType ConvertCameraPurposeToCameraPurposeType(CameraPurposeType cameraPurpose)
        {
            return (PlateReaderServiceCameraPurposeType)Enum.Parse(typeof(PlateReaderServiceCameraPurposeType),
                               Enum.GetName(typeof(CameraPurposeType), cameraPurpose));
        }

        private static CameraPurposeType ConvertCameraPurposeTypeToCameraPurpose(PlateReaderServiceCameraPurposeType cameraPurpose)
        {
            // Performs the reverse of the purpose mapping through ConvertEnums. That helper
            // returns object, so the result needs this cast.
            return (CameraPurposeType)ConvertEnums(typeof(PlateReaderServiceCameraPurposeType),
                                                    typeof(CameraPurposeType), cameraPurpose);
        }

        private static PlateReaderServiceRawImage.ColourFormatType ConvertColourFormatToColourFormatType(ImageColorFormat colourFormat, bool isCompressed)
        {
            // Compressed NV12 is reported to the service as RGB. Every other case, including
            // uncompressed NV12, is mapped by name: compressed NV12 gives RGB, while uncompressed
            // NV12 needs a service member named NV12.
            if (isCompressed && colourFormat == ImageColorFormat.NV12)
            {
                // For now, the service only accepts RGB JPEG images.
                return PlateReaderServiceRawImage.ColourFormatType.RGB;
            }

            return (PlateReaderServiceRawImage.ColourFormatType)Enum.Parse(typeof(PlateReaderServiceRawImage.ColourFormatType),
                               Enum.GetName(typeof(ImageColorFormat), colourFormat));
        }

        private static ImageColorFormat ConvertColourFormatTypeToColourFormat(PlateReaderServiceRawImage.ColourFormatType colourFormat)
        {
            // The reverse mapping is purely by name, so an image sent out as compressed NV12 comes
            // back labelled RGB.
            return (ImageColorFormat)Enum.Parse(typeof(ImageColorFormat),
                               Enum.GetName(typeof(PlateReaderServiceRawImage.ColourFormatType), colourFormat));
        }

        // Helper Functions
        /// <summary>
        /// Convert an Enum Value to another known type
        /// </summary>
        /// <param name="inputType">Enum type to cast from</param>
        /// <param name="outputType">Enum type to cast to</param>
        /// <param name="obj">Ob to convert</param>
        /// <returns>Converted object</returns>
        private static object ConvertEnums(Type inputType, Type outputType, object obj)
        {
            // Looks up the name of obj in inputType and resolves that name in outputType. The
            // result is boxed, and a missing name in either enum throws.
            return Enum.Parse(outputType, Enum.GetName(inputType, obj));
        }
    }
}
