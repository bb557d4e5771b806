/*
 * Open is 0, so an unset state reads as Open.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities
{
	public enum InputPinState
	{
		Open = 0,
		Close = 1
	}
}
