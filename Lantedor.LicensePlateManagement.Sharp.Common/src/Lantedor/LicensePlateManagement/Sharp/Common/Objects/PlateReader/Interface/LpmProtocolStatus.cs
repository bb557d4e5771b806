using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Protocol.Common.Models;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface
{
    /// <summary>
    /// The state of the unit's connection to the LPM servers.
    /// </summary>
    public class LpmProtocolStatus
    {
        public bool IsConnected { get; set; }

        public Uri ConnectedUri { get; set; }

        public Coordinates Coordinates { get; set; }

        public List<ServerInformation> ServerInformations { get; set; }

        /// <summary>
        /// The name the unit's activity report gives this connection (in place of an extension's name).
        /// </summary>
        public string Name => "LpmProtocol";
    }

    public class ThumbprintUpdateEventArgs : EventArgs
    {
        public ThumbprintUpdateEventArgs(string thumbprint)
        {
            Thumbprint = thumbprint;
        }

        public string Thumbprint { get; }
    }
}
