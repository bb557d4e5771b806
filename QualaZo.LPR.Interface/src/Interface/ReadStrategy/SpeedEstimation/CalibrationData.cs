/*
 * Holds two read-only lists of calibration plates: those not waited for, and waited-for plates
 * paired with received plates.
 */
using System.Collections.Generic;

namespace QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation
{
	public class CalibrationData
	{ 
		public IReadOnlyList<CalibrationPlateInfo> PlatesNotWaitedFor { get; set; }
		public IReadOnlyList<PlateToWaitForAndReceivedPlates> PlatesToWaitForAndReceivedPlates { get; set; }
	}
}
