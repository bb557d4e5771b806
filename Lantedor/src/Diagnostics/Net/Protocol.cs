/*
 * Internal protocol tags; None is last (2), so default(Protocol) is Tcp.
 */
namespace Lantedor.Diagnostics.Net
{
    internal enum Protocol
    {
        Tcp,
        Udp,
        None
    }
}
