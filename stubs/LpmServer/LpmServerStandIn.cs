// Stand-in for the LPM server the unit's LPM protocol client (Protocol.Client.Net) talks to. Built from the
// client's calls: the REST resources under api/v1|v0/units/{unitId}/ and the SignalR hub
// "NotificationHub" whose "Notify" method pushes notifications. Every request must carry the
// unit id and a time stamp encrypted with the pre-shared key (Payload + IV headers), else 401.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient;
using Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.SignalR;
using Lantedor.LicensePlateManagement.Protocol.Common.Extensions;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.Types;
using Lantedor.LicensePlateManagement.Protocol.Common.Security;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Hosting;
using Owin;

namespace LpmServer
{
    public sealed class LpmServerStandIn : IDisposable
    {
        private readonly IDisposable m_webApp;
        private readonly DefaultDependencyResolver m_signalRResolver = new DefaultDependencyResolver();

        public LpmServerStandIn(string baseUri, string preSharedKey, string certificateThumbprint)
        {
            BaseUri = baseUri;
            PreSharedKey = preSharedKey;
            CertificateThumbprint = certificateThumbprint;
            Current = this;
            m_webApp = WebApp.Start(baseUri, app =>
            {
                var config = new HttpConfiguration();
                config.MapHttpAttributeRoutes();
                app.MapSignalR(new HubConfiguration { Resolver = m_signalRResolver });
                app.UseWebApi(config);
                config.EnsureInitialized();
            });
        }

        internal static LpmServerStandIn Current { get; private set; }

        public string BaseUri { get; }

        public string PreSharedKey { get; }

        public string CertificateThumbprint { get; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public bool TransmitLprImages { get; set; } = true;

        public bool TransmitContextImages { get; set; } = true;

        public ConcurrentDictionary<Guid, string> RegisteredUnits { get; } = new ConcurrentDictionary<Guid, string>();

        public ConcurrentQueue<DateTime> KeepAlives { get; } = new ConcurrentQueue<DateTime>();

        public ConcurrentQueue<Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.V1.Models.ReadInfoV1> Reads { get; } = new ConcurrentQueue<Lantedor.LicensePlateManagement.Protocol.Client.LpmProtocolClient.V1.Models.ReadInfoV1>();

        /// <summary>
        /// Pushes one notification to every connected unit.
        /// </summary>
        public void Notify(NotificationType notificationType, string content = null)
        {
            var notificationInfo = new NotificationInfo
            {
                Notifications = new List<Notification> { new Notification { NotificationId = Guid.NewGuid(), NotificationType = notificationType, NotificationContent = content } }
            };
            m_signalRResolver.Resolve<Microsoft.AspNet.SignalR.Infrastructure.IConnectionManager>().GetHubContext(SignalRClient.HubName).Clients.All.Invoke(SignalRClient.NotifyMethodName, notificationInfo);
        }

        /// <summary>
        /// True when the request names a unit and its Payload header decrypts with the pre-shared key.
        /// </summary>
        internal bool IsAuthorized(HttpRequestMessage request)
        {
            ICryptography cryptography = new Cryptography();
            return !request.TryGetUnitId(out Guid _).Failed
                && !request.TryGetEncryptedHeader(out byte[] payload).Failed
                && !request.TryGetInitializationVectorHeader(out byte[] initializationVector).Failed
                && cryptography.TryDecryptMessage(payload, LpmProtocolHeadersHandler.GetKey(PreSharedKey), initializationVector, out string message)
                && !new ValidationMessage().TryDeserialize(message, out ValidationMessage _).Failed;
        }

        public void Dispose()
        {
            m_webApp.Dispose();
            if (Current == this)
            {
                Current = null;
            }
        }
    }

    [Microsoft.AspNet.SignalR.Hubs.HubName(SignalRClient.HubName)]
    public class NotificationHub : Hub
    {
    }
}
