/*
 * Declares a parameterless void callback type whose handlers receive no count or sender.
 */
namespace QualaZo.Utilities.Collections
{
	public delegate void ClientCountChangedDelegate();
}
