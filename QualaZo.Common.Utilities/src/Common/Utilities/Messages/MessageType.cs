/*
 * Lists message severities from debug information to fatal error, plus a popup kind.
 */
namespace QualaZo.Common.Utilities.Messages
{
	public enum MessageType
	{
		DebugInfo,
		Info,
		Warning,
		Error,
		FatalError,
		Popup
	}
}
