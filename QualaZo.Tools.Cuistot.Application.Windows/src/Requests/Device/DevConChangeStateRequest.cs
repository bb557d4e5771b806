using MediatR;

using QualaZo.Tools.Cuistot.Application.Windows.Enumerations;

namespace QualaZo.Tools.Cuistot.Application.Windows.Requests.Device
{
    /// <summary>
    ///     The class DevConChangeStateRequest.
    /// </summary>
    /// <seealso cref="MediatR.IRequest{T}" />
    public class DevConChangeStateRequest : IRequest<bool>
    {
        /// <summary>
        ///     Gets or sets the OS bits platform.
        /// </summary>
        /// <value>The OS bits platform.</value>
        public OsBitsPlatform OsBitsPlatform { get; set; }

        /// <summary>
        ///     Gets or sets the new state.
        /// </summary>
        /// <value>The new state.</value>
        public bool NewState { get; set; }

        /// <summary>
        ///     Gets or sets the device id.
        /// </summary>
        /// <value>The device id.</value>
        public string DeviceId { get; set; }
    }
}
