namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface
{
	public interface IPlateEnvelope : IReferenceCounterWithFinalAction
	{
		Plate Plate { get; }
	}

	public interface IReferenceCounterWithFinalAction
	{
		/// <summary>
		/// Tells this object that somebody wants to start using it.
		/// </summary>
		void StartUse();

		/// <summary>
		/// Tells this object that somebody does not use it anymore.
		/// </summary>
		void EndUse();
	}
}
