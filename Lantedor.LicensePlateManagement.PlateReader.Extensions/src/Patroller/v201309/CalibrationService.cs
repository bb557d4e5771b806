/*
 * A single shared WCF service instance, callable concurrently, that accepts calibration data and,
 * in its per-camera form, checks the camera index before doing anything else.
 */
using Lantedor.LicensePlateManagement.PlateReader.Contracts.Patroller.v201309;
using System;
using System.ServiceModel;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Patroller.v201309
{
	[ServiceBehavior(Namespace = "platereader.example",
	                 InstanceContextMode = InstanceContextMode.Single,
	                 ConcurrencyMode = ConcurrencyMode.Multiple,
	                 IncludeExceptionDetailInFaults = false,
	                 UseSynchronizationContext=false
	                 )]
	public sealed class CalibrationService:ICalibrationService
	{
	 
			
		public void SetCalibrationData(byte[] data){
			
		}
		
		public void SetSerialNumberAndCalibrationData(int cameraIndex, string serialNumber, byte[] data){
			// Only camera indexes 1 and 2 are accepted; 0 or 3, for example, throws a plain
			// Exception, and because exception details are excluded from faults the caller
			// receives a generic fault without this message.
			if (cameraIndex!=1 && cameraIndex!=2)
				throw new Exception("Invalid cameraIndex.");
		
		}
	}
}
