using System;

namespace Lantedor.LicensePlateManagement.PlateReader
{
	/// <summary>
	/// Manage sending and receiving DISCOVERY datagram for hosted Lantedor plate reader managed device
	/// Each instance of a PlateReader have on instance of IDiscovery
	/// </summary>
	public interface IDiscovery : IDisposable
	{
		/// <summary>
		/// Start listening for Discovery datagram using random port
		/// </summary>
		/// <param name="wcfServicePort">Port to send when we received a Discovery</param>
		/// <param name="serialNumber">Serial number of the device</param>
		/// <param name="instanceId">Plate reader instance id</param>
		/// <param name="discoveryPort">Port where we send Discovery datagram</param>
		/// <param name="extensionName">Plate reader extension name</param>
		/// <param name="separateTireCameras">Separate tire cameras from lpr cameras during discovery</param>
		void StartListening(int wcfServicePort, string serialNumber, Guid instanceId, int discoveryPort, string extensionName, bool separateTireCameras = true);
	}
}
