using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Windows.Requests.Misc
{
    /// <summary>
    ///     The class SetWriteCache.
    /// </summary>
    /// <seealso cref="IRequest" />
    public class SetWriteCacheRequest : IRequest
    {
        /// <summary>
        ///     Gets or sets the drive path.
        /// </summary>
        /// <value>The drive path.</value>
        public string DrivePath { get; set; }

        /// <summary>
        ///     A bool for enabling or disabling
        /// </summary>
        public bool Enabled { get; set; }
    }
}
