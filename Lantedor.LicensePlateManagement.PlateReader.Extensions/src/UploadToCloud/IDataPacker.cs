using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Sharp.Hal.Emulator;
using System.IO;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    public interface IDataPacker
    {
        /// <summary>
        /// Pack a license plate read into a telemetry event to be sent along to the cloud
        /// </summary>
        /// <param name="licensePlate"></param>
        /// <param name="settings"></param>
        /// <param name="systemInfo"></param>
        /// <param name="samplingReason"></param>
        /// <returns></returns>
        Stream Pack(ILicensePlate licensePlate, UploadToCloudExtensionSettings settings, byte[] systemInfo, SamplingReason samplingReason);

        /// <summary>
        /// Pack system properties relative to the Critter into  a telemetry event to be sent along to the cloud
        /// </summary>
        /// <param name="hardwareAbstraction"></param>
        /// <param name="sharpOsVersion"></param>
        /// <param name="extensionSettings"></param>
        /// <returns></returns>
        byte[] PackSystemInfo(IHardwareAbstraction hardwareAbstraction, string sharpOsVersion, UploadToCloudExtensionSettings extensionSettings);
    }
}
