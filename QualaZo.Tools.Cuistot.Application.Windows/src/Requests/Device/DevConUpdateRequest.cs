using MediatR;

using QualaZo.Tools.Cuistot.Application.Windows.Enumerations;

namespace QualaZo.Tools.Cuistot.Application.Windows.Requests.Device
{
    /// <summary>
    ///     The class DevConUpdateRequest.
    /// </summary>
    /// <seealso cref="MediatR.IRequest{T}" />
    public class DevConUpdateRequest : IRequest<bool>
    {
        /// <summary>
        ///     Gets or sets the OS bits platform.
        /// </summary>
        /// <value>The OS bits platform.</value>
        public OsBitsPlatform OsBitsPlatform { get; set; }

        /// <summary>
        ///     Gets or sets the driver path.
        /// </summary>
        /// <value>The driver path.</value>
        public string DriverPath { get; set; }

        /// <summary>
        ///     Gets or sets the device id.
        /// </summary>
        /// <value>The device id.</value>
        public string DeviceId { get; set; }
    }
}
