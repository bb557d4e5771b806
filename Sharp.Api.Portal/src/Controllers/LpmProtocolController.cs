/*
 * Lets a client query and set this unit's LPM protocol setup through routes under "lpmprotocol",
 * each delegating to the injected ILpmProtocolManager. The client can read the client-certificate
 * thumbprint, push server settings with PUT, and read whether the unit is configured. An anonymous
 * "supports" probe answers a constant true. Thumbprint and configure failures are logged and
 * returned as 500 through InternalServerError(ex). GetConfigure and SupportsLpmProtocol have no
 * try block.
 */
using System;
using System.Linq;
using System.Web.Http;

using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics;
using Lantedor.LicensePlateManagement.Protocol.Common.Models;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Controllers
{
    using Logger = Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Diagnostics.Logger;
    using Guard = Lantedor.LicensePlateManagement.Protocol.Common.Runtime.Guard;
    /// <summary>
    /// Configure the LPM protocol of this unit.
    /// </summary>
    [RoutePrefix("lpmprotocol")]
    public class LpmProtocolController : ApiController
    {
        /// <summary>
        /// Single dependency, assigned by the constructor and never replaced.
        /// </summary>
        private readonly ILpmProtocolManager m_lpmProtocolManager;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="lpmProtocolManager">The lpm protocol manager.</param>
        public LpmProtocolController(ILpmProtocolManager lpmProtocolManager)
        {
            m_lpmProtocolManager = lpmProtocolManager;
        }

        /// <summary>
        /// Gets the client thumbprint for this unit.
        /// </summary>
        /// <returns>The client thumbprint for this unit.</returns>
        [Route("thumbprint")]
        [HttpGet]
        public IHttpActionResult GetThumbprint()
        {
            try
            {
                // If ClientCertificate is null, the property access throws and the catch below
                // turns it into a 500.
                return Ok(m_lpmProtocolManager.ClientCertificate.Thumbprint);
            }
            catch (Exception ex)
            {
                Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, $"The following error occured while getting the thumbprint: {ex}.");
                // Web API's exception result sends a 500; how much of ex reaches the client
                // depends on the configured error-detail policy.
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Configure this unit.
        /// </summary>
        [Route("configure")]
        [HttpPut]
        public IHttpActionResult PutConfigure(LpmProtocolSettings lpmProtocolSettings)
        {
            var endpointUris = lpmProtocolSettings.Servers.Select(s => s.Uri);
            // For two servers the log line lists both URIs separated by a comma with no spaces.
            string serverUris = string.Join(",", endpointUris);
            Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, $"Configuring Unit for servers: {serverUris}.");
            try
            {
                Guard.CheckForNullArgument(lpmProtocolSettings, "lpmProtocolSettings");
                Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, $"Configuring unit.");
                // On success the unit logs and returns a 200 with an empty body; any exception
                // from Configure goes to the catch and becomes a 500.
                m_lpmProtocolManager.Configure(lpmProtocolSettings);
                Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, $"Unit configured.");
                return Ok();
            }
            catch (Exception ex)
            {
                Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, $"The following error occured while configuring the sharp: {ex}.");
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Gets the configuration state of this unit.
        /// </summary>
        /// <returns>Whether the unit is configured or not.</returns>
        [HttpGet]
        [Route("configure")]
        public bool GetConfigure()
        {
            Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, $"Replying to GetConfigure.");
            // Read straight from the manager with no try, so an exception here falls to Web API's
            // default handling.
            return m_lpmProtocolManager.IsConfigured;
        }

        /// <summary>
        /// Indicates that this unit supports the LPM protocol.  
        /// </summary>
        /// <returns>If the unit supports the LPM protocol.</returns>
        [HttpGet]
        [AllowAnonymous]
        [Route("supports")]
        public bool SupportsLpmProtocol()
        {
            Logger.Current.TraceEvent(System.Diagnostics.TraceEventType.Information, 0, $"Replying to SupportsLpmProtocol.");
            // Reachable without credentials, and the answer never varies.
            return true;
        }
    }
}
