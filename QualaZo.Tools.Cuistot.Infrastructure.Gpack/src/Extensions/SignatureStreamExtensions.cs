/*
 * Stores a package signature as a trailer appended to the end of a stream and reads it back. The
 * trailer is laid out as signature bytes, then a four-byte length, then the ASCII format code, so
 * the format ends the file. ReadSignature walks backwards from the end with a growing negative
 * offset, reading format, length and signature in that order, and raises InvalidDataException for
 * any failed seek, short read or invalid value. Both methods need a seekable stream and leave its
 * position just after the last bytes they touched.
 */
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Attributes;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Enumerations;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Helpers;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Extensions
{
    public static class SignatureStreamExtensions
    {
        /// <summary>
        /// Allocate 4 bytes (an int) to hold the 4 bytes format signature.
        /// </summary>
        private const int SignatureFormatSize = sizeof(int);

        /// <summary>
        /// Allocate 4 bytes (an int) to hold the signature length.
        /// </summary>
        private const int SignatureLengthSize = sizeof(int);

        /// <summary>
        /// Read package signature from file.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static async Task<SignatureModel> ReadSignature(this Stream stream)
        {
            // This is the distance back from the end of the stream. Each field's size is
            // subtracted before its seek, so with a 256-byte signature the format is read at -4,
            // the length at -8 and the signature at -264.
            var offset = 0;
            
            //Move to the end of the signed file
            stream.Seek(offset, SeekOrigin.End);

            //Read format
            var formatBytes = new byte[SignatureFormatSize];
            offset -= formatBytes.Length;

            int readBytes;

            try
            {
                // A stream shorter than four bytes fails here, because seeking before its start
                // throws, and the error is rewrapped below.
                stream.Seek(offset, SeekOrigin.End);
                readBytes = await stream.ReadAsync(formatBytes, 0, formatBytes.Length).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw new InvalidDataException("Unable to read signature format.", e);
            }

            // A read that returns fewer bytes than requested is treated as a corrupt trailer and
            // is not retried.
            if (readBytes < formatBytes.Length)
            {
                throw new InvalidDataException("Unable to read signature format.");
            }

            var serializedFormat = Encoding.ASCII.GetString(formatBytes);
            // The ASCII text is matched case-insensitively against the SigningValueAttribute
            // values of SigningFormat. An unmatched or blank string yields the enum's default
            // value.
            var format = (SigningFormat)EnumHelper.MapEnumFromAttributeValue<SigningValueAttribute>(typeof(SigningFormat), serializedFormat);

            if (format == SigningFormat.None)
            {
                throw new InvalidDataException("Invalid signature format.");
            }

            //Read signature length
            var lengthBytes = new byte[SignatureLengthSize];
            offset -= lengthBytes.Length;

            try
            {
                stream.Seek(offset, SeekOrigin.End);
                readBytes = await stream.ReadAsync(lengthBytes, 0, lengthBytes.Length).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw new InvalidDataException("Unable to read signature length", e);
            }

            if (readBytes < lengthBytes.Length)
            {
                throw new InvalidDataException("Unable to read signature length.");
            }

            var signatureLength = BitConverter.ToInt32(lengthBytes, 0);
            // BitConverter uses the machine's byte order. The length must be positive and fit in
            // the bytes before the eight-byte trailer: for a 300-byte stream, 256 passes (256 ≤
            // 300 - 8 = 292) while 293 is rejected.
            if (signatureLength <= 0 || signatureLength > stream.Length + offset)
            {
                throw new InvalidDataException("Invalid signature length.");
            }

            //Read signature
            var signatureBytes = new byte[signatureLength];
            offset -= signatureBytes.Length;

            try
            {
                stream.Seek(offset, SeekOrigin.End);
                readBytes = await stream.ReadAsync(signatureBytes, 0, signatureBytes.Length).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                throw new InvalidDataException("Unable to read signature.", e);
            }

            if (readBytes < signatureBytes.Length)
            {
                throw new InvalidDataException("Unable to read signature.");
            }
            
            return new SignatureModel(format, signatureBytes);
        }

        /// <summary>
        /// Write signature in a file.
        /// </summary>
        /// <param name="stream">Current stream opened on the gpack.</param>
        /// <param name="signature"></param>
        /// <returns></returns>
        /// <exception cref="InvalidDataException"></exception>
        public static async Task WriteSignature(this Stream stream, SignatureModel signature)
        {
            //Cast format to formated ASCII string reference.
            var serializedFormat = EnumHelper.GetEnumSerializedValue(signature.Format);
            // ReadSignature always reads exactly four bytes for the format, so a serialized value
            // longer than that is rejected below, before anything is written.
            var format = Encoding.ASCII.GetBytes(serializedFormat);

            //Looking for {signature}{signaure length}{signature format}EOF

            var length = new byte[] { 0x00, 0x01, 0x00, 0x00 };

            //Move to the end of the file
            stream.Seek(0, SeekOrigin.End);

            //Write format
            if (format.Length > SignatureFormatSize)
            {
                throw new InvalidDataException($"The format length '{format.Length}' exceed allocated format length '{SignatureFormatSize}'.");
            }

            // The write order mirrors ReadSignature's backward walk. Signature data comes first,
            // then the four bytes in length, which ReadSignature decodes as the signature's byte
            // count, then the format last so that it ends the file.
            await stream.WriteAsync(signature.Data, 0, signature.Data.Length).ConfigureAwait(false);
            await stream.WriteAsync(length, 0, length.Length).ConfigureAwait(false);
            await stream.WriteAsync(format, 0, format.Length).ConfigureAwait(false);
        }
    }
}
