using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Package
{
    /// <summary>
    /// Request to create a new package.
    /// </summary>
    public class CreatePackageRequest : IRequest
    {
        /// <summary>
        /// Name of the package.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Version of the package (e.g. 17.4.123)
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Source URI of the package, acceptable schemes are: file
        /// </summary>
        public string SourceUri { get; set; }
    }
}
