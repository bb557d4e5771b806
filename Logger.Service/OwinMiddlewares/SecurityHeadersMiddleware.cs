using System.Threading.Tasks;
using Microsoft.Owin;

namespace Lantedor.LicensePlateManagement.OwinMiddlewares
{
    /// <summary>
    /// Adds the browser security headers to every answer: no MIME sniffing, no framing by other sites,
    /// the XSS filter in block mode, no referrer sent to other sites, and HSTS on answers over https.
    /// </summary>
    public class SecurityHeadersMiddleware : OwinMiddleware
    {
        public SecurityHeadersMiddleware(OwinMiddleware next)
            : base(next)
        {
        }

        public override Task Invoke(IOwinContext context)
        {
            context.Response.OnSendingHeaders(state =>
            {
                var owinContext = (IOwinContext)state;
                var headers = owinContext.Response.Headers;
                headers.Set("X-Content-Type-Options", "nosniff");
                headers.Set("X-Frame-Options", "SAMEORIGIN");
                headers.Set("X-XSS-Protection", "1; mode=block");
                headers.Set("Referrer-Policy", "same-origin");
                if (owinContext.Request.IsSecure)
                {
                    headers.Set("Strict-Transport-Security", "max-age=31536000");
                }
            }, context);

            return Next.Invoke(context);
        }
    }
}
