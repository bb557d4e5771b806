/*
 * Pairs a Controller value with an integer version in an immutable object; the constructor sets
 * both and accepts any int, including zero and negative values.
 */
namespace Lantedor.LicensePlateManagement.Protocol.Common.Capabilities
{
    public class ControllerVersion
    {
        /// <summary>
        ///     Controller
        /// </summary>
        public Controller Controller { get; }

        /// <summary>
        ///     The version number
        /// </summary>
        public int Version { get; }

        public ControllerVersion(Controller controller, int version)
        {
            this.Controller = controller;
            this.Version = version;
        }
    }
}
