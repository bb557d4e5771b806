/*
 * Wire ids of the messages exchanged with the update provider (the ids of the other messages are
 * written on their classes). Any change here must be made on both ends.
 */
namespace Lantedor.Updater.Shared.Messaging
{
    public enum MessageId : uint
    {
        SubscribeProviderMessage = 0x1001,
        UpdateNotificationMessage = 0x1002,
        UpdateFileRequest = 0x1003,
        UpdateFileResponse = 0x1004,
        ProviderStatusNotification = 0x1005
    }
}
