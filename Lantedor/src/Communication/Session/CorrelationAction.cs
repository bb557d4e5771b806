/*
 * What the server encryption inspector does with a reply, decided when the request came in.
 */
namespace Lantedor.Communication.Session
{
    public enum CorrelationAction
    {
        None,
        ReplaceMessage,
        EncryptMessage
    }
}
