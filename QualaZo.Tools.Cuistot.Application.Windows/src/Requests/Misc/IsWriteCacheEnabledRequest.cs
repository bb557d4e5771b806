using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Windows.Requests.Misc
{
    /// <summary>
    ///     The class IsWriteCacheEnabled.
    /// </summary>
    /// <seealso cref="IRequest{T}" />
    public class IsWriteCacheEnabledRequest : IRequest<bool>
    {
        /// <summary>
        ///     Gets or sets the drive path.
        /// </summary>
        /// <value>The drive path.</value>
        public string DrivePath { get; set; }
    }
}
