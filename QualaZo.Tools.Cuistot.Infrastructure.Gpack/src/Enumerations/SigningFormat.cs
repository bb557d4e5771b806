using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Attributes;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Enumerations
{
    /// <summary>
    /// Representation of Signature Format.
    /// </summary>
    public enum SigningFormat
    {
        None = 0,

        [SigningValue("GS01")] Gs01 = 1
    }
}
