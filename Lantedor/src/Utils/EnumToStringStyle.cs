namespace Lantedor.Utils
{
    /// <summary>
    /// Represents the different enum names found in 
    /// digital files based on their version
    /// </summary>
    public enum EnumToStringStyle
    {
        /// <summary>
        /// The name of the enum as it appears from
        /// the type Directory.ExtractFormat.
        /// </summary>
        /// <example>
        /// Directory.ExtractFormat.Jpeg => "Jpeg"
        /// </example>
        Original = default(int),

        /// <summary>
        /// Same as the original style but the first letter
        /// of the name is made lower case.
        /// </summary>
        /// <example>
        /// Directory.ExtractFormat.Jpeg => "jpeg"
        /// </example>
        LowerCase = 1,

        /// <summary>
        /// Same as the original style but all the letters 
        /// in the name are made upper case.
        /// </summary>
        /// <example>
        /// Directory.ExtractFormat.Jpeg => "JPEG"
        /// </example>
        UpperCase = 2,

        /// <summary>
        /// Same as the original style but changed to a 
        /// numeric representation.
        /// </summary>
        /// <example>
        /// Directory.ExtractFormat.Jpeg => "2" 
        /// (implicit cast to int)
        /// </example>
        Numeric = 3,
    }
}
