/*
 * Declares a two-operation WCF calibration contract: one sends raw calibration bytes, the other
 * also sends a camera index and serial number.
 */
using System.ServiceModel;


namespace Lantedor.LicensePlateManagement.PlateReader.Contracts.Patroller.v201309
{
    [ServiceContract(Namespace = "http://qualazo.com/Patroller201309", Name = "CalibrationService")]
    public interface ICalibrationService
    {
        [OperationContract]
        void SetCalibrationData(byte[] data);

        [OperationContract]
        void SetSerialNumberAndCalibrationData(int cameraIndex, string serialNumber, byte[] data);
    }
}
