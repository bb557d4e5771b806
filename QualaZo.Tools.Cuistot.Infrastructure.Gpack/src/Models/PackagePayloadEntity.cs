namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models
{
    /// <summary>
    /// Contains package payload informations.
    /// </summary>
    public class PackagePayloadEntity
    {
        /// <summary>
        /// Indicate that the payload is extracted in the package.
        /// </summary>
        public bool Expanded { get; set; }
        /// <summary>
        /// Payload path.
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Runtime cleanup.
        /// </summary>
        public bool RunTimeCleanup { get; set; }
        /// <summary>
        /// Indicated that the payload must be extracted at runtime.
        /// </summary>
        public bool RunTimeExpand { get; set; }
    }
}
