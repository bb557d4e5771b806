using System;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Patroller.v201309
{
    /// <summary>
    /// The arguments of <see cref="PlateReaderMobileExtension.ConnectionChanged"/>.
    /// </summary>
    public class ConnectionChangedEventArgs : EventArgs
    {
    }
}
