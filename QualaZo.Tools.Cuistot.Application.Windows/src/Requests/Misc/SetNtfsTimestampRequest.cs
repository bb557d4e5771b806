using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Windows.Requests.Misc
{
    /// <summary>
    ///     The class SetNtfsTimestamp.
    /// </summary>
    /// <seealso cref="IRequest" />
    public class SetNtfsTimestampRequest : IRequest
    {
        /// <summary>
        ///     A bool for enabling or disabling
        /// </summary>
        public bool Enabled { get; set; }
    }
}
