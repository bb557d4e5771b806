using System.Reflection;

namespace QualaZo.Common.Utilities
{
	/// <summary>
	/// Enumerations of the distance types.
	/// </summary>
	[Obfuscation(Exclude = true)] // ENUM NAMES ARE REFERENCED IN XML.
	public enum DistanceType
	{
		Euclidian,
		Absolute,
		None
	}
}
