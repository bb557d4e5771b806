/*
 * Hosts the SignalR endpoint that authenticated clients connect to for updates, and accepts
 * package chunks sent by them. Connections join a named group on connect and leave it on
 * disconnect, while the notification handlers reach clients through the hub context instead.
 * Incoming chunks are mapped to an application request and sent through MediatR.
 */
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Hubs
{
    /// <summary>
    /// Hub responsible for forwarding update notification to the client.
    /// </summary>
    [Authorize]
    public class UpdateHub : Hub
    {
        private readonly IMapper m_mapper;
        private readonly IMediator m_mediator;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="mediator">The mediator.</param>
        /// <param name="mapper">The mapper.</param>
        public UpdateHub(IMediator mediator, IMapper mapper)
        {
            m_mediator = mediator;
            m_mapper = mapper;
        }

        /// <inheritdoc />
        public override async Task OnConnectedAsync()
        {
            // Group membership is added before the base call and removed again on disconnect, so
            // the group only ever holds live connections.
            await Groups.AddToGroupAsync(Context.ConnectionId, "SignalR Users").ConfigureAwait(true);
            await base.OnConnectedAsync().ConfigureAwait(true);
        }

        /// <inheritdoc />
        public override async Task OnDisconnectedAsync(System.Exception exception)
        {
            // The exception is passed to the base class unchanged; it is null when the client
            // closed the connection normally.
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, "SignalR Users").ConfigureAwait(true);
            await base.OnDisconnectedAsync(exception).ConfigureAwait(true);
        }

        /// <summary>
        /// Receives chunk from Cuistot client
        /// </summary>
        /// <param name="chunk">The chunk to post.</param>
        public async Task PostChunk(PackageChunkRequestViewModel chunk)
        {
            // This is a client-invoked hub method: nothing is returned to the caller beyond
            // completion, and an exception from the mapping or handler reaches the client as a hub
            // error.
            var mediatrRequest = m_mapper.Map<ApplyChunkPackagePushRequest>(chunk);
            await m_mediator.Send(mediatrRequest).ConfigureAwait(true);
        }
    }
}
