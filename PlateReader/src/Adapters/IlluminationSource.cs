using System;

namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
    /// <summary>
    /// Enum of illumination type available
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    [Flags]
    public enum IlluminationSource
    {
        /// <summary>
        /// No illumination
        /// </summary>
        None = 0,
        /// <summary>
        /// Left illuminator
        /// </summary>
        LeftIllumination = (1 << 0),
        /// <summary>
        /// Right illuminator
        /// </summary>
        RightIllumination = (1 << 1)
    }
}
