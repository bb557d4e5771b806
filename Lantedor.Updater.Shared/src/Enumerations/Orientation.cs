using System.Diagnostics.CodeAnalysis;

namespace Lantedor.Updater.Shared.Enumerations
{
    /// <summary>
    /// Describes the orientation of a sharp.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "Unknown")]
    public enum Orientation
    {
        /// <summary>
        /// The sharp has an unknown orientation.
        /// </summary>
        Unknown,

        /// <summary>
        /// The sharp looks in the direction of the front-left
        /// </summary>
        FrontLeft,

        /// <summary>
        /// The sharp looks in the direction of the front-center.
        /// </summary>
        FrontCenter,

        /// <summary>
        /// The sharp looks in the direction of the front-right.
        /// </summary>
        FrontRight,

        /// <summary>
        /// The sharp looks in the direction of the rear-left.
        /// </summary>
        RearLeft,

        /// <summary>
        /// The sharp looks in the direction of the rear-center.
        /// </summary>
        RearCenter,

        /// <summary>
        /// The sharp looks in the direction of the rear-right.
        /// </summary>
        RearRight
    }
}
