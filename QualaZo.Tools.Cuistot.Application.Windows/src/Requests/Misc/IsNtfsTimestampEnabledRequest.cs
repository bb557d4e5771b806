using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Windows.Requests.Misc
{
    /// <summary>
    ///     The IsNtfsTimestampEnabledRequest class.
    /// </summary>
    public class IsNtfsTimestampEnabledRequest : IRequest<bool>
    {
    }
}
