using MediatR;

using QualaZo.Tools.Cuistot.Application.Windows.Enumerations;

namespace QualaZo.Tools.Cuistot.Application.Windows.Requests.Device
{
    /// <summary>
    ///     The class DevConRescanRequest.
    /// </summary>
    /// <seealso cref="MediatR.IRequest" />
    public class DevConRescanRequest : IRequest
    {
        /// <summary>
        ///     Gets or sets the OS bits platform.
        /// </summary>
        /// <value>The OS bits platform.</value>
        public OsBitsPlatform OsBitsPlatform { get; set; }
    }
}
