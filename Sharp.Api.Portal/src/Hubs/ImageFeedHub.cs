using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Transport;
using Microsoft.AspNet.SignalR;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs
{
    /// <summary>
    /// Pushes the image feed (NewImageFeedInfo, NewImageChunk, ImageFeedInfoDone, DownloadProgression)
    /// to its clients: a client that connects makes the hub's clients the feed's transport.
    /// </summary>
    [Authorize]
    public class ImageFeedHub : Hub
    {
        public IImageFeedSubscriptionManager SubscriptionManager { get; set; }

        public override Task OnConnected()
        {
            SubscriptionManager?.ConfigureImageFeed(new ImageFeedSignalRTransport(Clients));
            return base.OnConnected();
        }
    }
}
