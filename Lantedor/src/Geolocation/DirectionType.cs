/*
 * Negative is -1, None 0 and Positive 1, so each value equals its sign.
 */
namespace Lantedor.Geolocation
{
	#region DirectionType

	/// <summary>
	/// Direction type to be used by <see cref="NearestLocation"/>.
	/// </summary>
	public enum DirectionType
	{
		Negative = -1,
		None,
		Positive
	}

	#endregion
}
