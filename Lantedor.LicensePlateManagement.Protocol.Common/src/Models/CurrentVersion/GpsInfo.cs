using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;
using Newtonsoft.Json;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion
{
    public class GpsInfo
    {
        /// <summary>
        /// <para>Coordinates.</para>
        /// </summary>
        public Coordinates Coordinates { get; set; }


        /// <summary>
        /// An empty constructor for Json deserialization.
        /// </summary>
        public GpsInfo()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="coordinates">Coordinates (include longitude and latitude).</param>
        public GpsInfo(Coordinates coordinates)
        {
            Guard.CheckForNullArgument(coordinates, $"{nameof(coordinates)} argument should not be null.");

            Coordinates = coordinates;
        }
       
    }
}
