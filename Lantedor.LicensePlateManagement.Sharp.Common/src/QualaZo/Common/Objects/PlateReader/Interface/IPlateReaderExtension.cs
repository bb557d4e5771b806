/*
 * Lifecycle of a loaded reader extension: Open with XML settings and a reboot flag, and Close. It
 * also reports its name, version, details, coordinates and gateway connection state.
 */
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry;
using QualaZo.Common.Utilities.Geometry;

namespace QualaZo.Common.Objects.PlateReader.Interface
{
    public interface IPlateReaderExtension
    {
        void Close();
        string Name { get; }
        string Version { get; }
        Dictionary<string, string> Details { get; }
        Point2d Coords { get; }
        bool IsConnectedToGateway { get; }
        string GatewayConnection { get; }
        bool HasUpdaterServiceClient { get; }
        void Open(string xmlExtensionSettings, bool acceptReboot);
    }
}
