using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Enumerations;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models
{
    /// <summary>
    /// Defines the signature embedded in a gpack.
    /// </summary>
    public class SignatureModel
    {
        /// <summary>
        /// Signature data.
        /// </summary>
        public byte[] Data { get; }
        /// <summary>
        /// Formatting.
        /// </summary>
        public SigningFormat Format { get; }

        public SignatureModel(SigningFormat format, byte[] data)
        {
            Format = format;
            Data = data;
        }
    }
}
