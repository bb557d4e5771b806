using System.Reflection;

namespace QualaZo.Common.Utilities.Enums
{
	[Obfuscation(Exclude = true)] // ENUM NAMES ARE REFERENCED IN XML.
	public enum CornersTypeEnum
	{
		PlateCorners,
		StringCorners,
	}
}
