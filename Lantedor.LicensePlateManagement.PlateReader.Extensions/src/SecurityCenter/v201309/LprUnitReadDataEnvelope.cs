/*
 * Pairs an LprUnitReadData with a final action, handing the action and a fixed source label to the
 * ReferenceCounterWithFinalAction base, which governs when that action runs.
 */
using Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309
{
	/// <inheritdoc />
	public class LprUnitReadDataEnvelope : ReferenceCounterWithFinalAction, ILprUnitReadDataEnvelope
	{
		/// <inheritdoc />
		public LprUnitReadData LprUnitReadData { get; }

		/// <inheritdoc />
		public LprUnitReadDataEnvelope(LprUnitReadData lprUnitReadData, System.Action finalAction) : base(finalAction, "Security Center Extension")
		{
			// Stored as given with no null check; the getter-only property keeps it fixed after
			// construction.
			LprUnitReadData = lprUnitReadData;
		}
	}
}
