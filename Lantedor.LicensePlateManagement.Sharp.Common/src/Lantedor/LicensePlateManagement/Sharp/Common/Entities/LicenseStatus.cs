/*
 * Numbering starts at 1, so the default value 0 matches no member.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
	public enum LicenseStatus
	{
		Missing = 1,
		Valid = 2,
		Invalid = 3,
		Unknown = 4
	}
}
