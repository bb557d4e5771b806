/*
 * SOAP action strings and the fault code for the WCF security messages. Both ends of a session
 * must use identical values, since WCF dispatches messages by matching the action string.
 */
namespace Qualazo.Common.Utilities.WcfSecurity.Messages
{
	/// <summary>
	/// Defines the SOAP actions used and specific config values of the sent messages.
	/// </summary>
	public static class SecurityMessageActions
	{
		public const string OpenSessionRequest = "LantedorOpenSessionRequestAction";
		public const string OpenSessionResponse = "LantedorOpenSessionResponseAction";
		public const string HandleEncryptedMessage = "LantedorHandleEncryptedMessageAction";
		public const string ResetSessionCommand = "LantedorPingSessionCommandAction";

		public const string DefaultFaultCode = "LantedorWcfSecurityPluginFault";
	}
}
