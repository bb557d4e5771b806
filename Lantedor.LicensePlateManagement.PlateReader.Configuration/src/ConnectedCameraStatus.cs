/*
 * Reports which camera is connected: its model, its serial number and a service code, held as
 * plain settable properties with no logic.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    public class ConnectedCameraStatus
    {
        #region Public Properties

        
        /// <summary>Gets or sets the model.</summary>
        /// <value>The model.</value>
        public Model Model { get; set; }

        /// <summary>Gets or sets the serial number.</summary>
        /// <value>The serial number.</value>
        public string SerialNumber { get; set; }

        public CameraServiceCode ServiceCode { get; set; }
        #endregion Public Properties
    }
}
