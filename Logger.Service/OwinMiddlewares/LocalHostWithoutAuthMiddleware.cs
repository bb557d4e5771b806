using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Lantedor.LicensePlateManagement.OwinMiddlewares
{
    /// <summary>
    /// Lets the unit call its own API without credentials: an anonymous request that comes from the
    /// address it was received on (the unit calling itself, e.g. ImageCaptureManager's ImageFeedHub
    /// connection) gets a "LocalHost" user; requests from any other address are left as they are.
    /// </summary>
    public class LocalHostWithoutAuthMiddleware : OwinMiddleware
    {
        public LocalHostWithoutAuthMiddleware(OwinMiddleware next)
            : base(next)
        {
        }

        public override Task Invoke(IOwinContext context)
        {
            if (context.Request.User?.Identity?.IsAuthenticated != true && IsFromLocalHost(context.Request))
            {
                context.Request.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "LocalHost") }, "LocalHost"));
            }

            return Next.Invoke(context);
        }

        private static bool IsFromLocalHost(IOwinRequest request)
        {
            return IPAddress.TryParse(request.RemoteIpAddress ?? string.Empty, out var remote)
                && IPAddress.TryParse(request.LocalIpAddress ?? string.Empty, out var local)
                && remote.Equals(local);
        }
    }
}
