/*
 * Reason a link is down; None, member zero, is the default.
 */
namespace QualaZo.Common.Objects.PlateReader.Interface
{
	public enum NotConnectedReason
	{
		None,
		ConnectionLost,
		InitialTimeout
	}
}
