using System.Diagnostics.CodeAnalysis;

namespace Lantedor.Updater.Shared.Enumerations
{
    /// <summary>
    /// Indicates the type of host we can perform operation on.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Sharp")]
    public enum HostType
    {
        /// <summary>
        /// Indicates a patroller.
        /// </summary>
        Patroller,

        /// <summary>
        /// Indicates a sharp that is mobile in the vehicle such as a mobile sharp. 
        /// </summary>
        MobileSharp,

        /// <summary>
        /// Indicates a sharp that is not meant to move but to be fixed.
        /// </summary>
        FixedSharp
    }
}
