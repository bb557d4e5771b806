using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.OwinMiddlewares
{
    /// <summary>
    /// Authenticates a request that carries a JWT (the "Authorization: Bearer" header, or the
    /// access_token query value used by SignalR clients) signed with the shared HMAC key of
    /// Files.JWTKeyPath; the token's lifetime is checked, issuer and audience are not. A valid token
    /// sets the request user; anything else leaves the request anonymous, for [Authorize] to refuse.
    /// </summary>
    public class JwtAuthenticationMiddleware : OwinMiddleware
    {
        public JwtAuthenticationMiddleware(OwinMiddleware next)
            : base(next)
        {
        }

        public override Task Invoke(IOwinContext context)
        {
            var token = GetToken(context.Request);
            if (!string.IsNullOrEmpty(token))
            {
                try
                {
                    var keyPath = HardwareAbstractionFactory.Current.Files.JWTKeyPath;
                    if (File.Exists(keyPath))
                    {
                        var parameters = new TokenValidationParameters
                        {
                            ValidateIssuer = false,
                            ValidateAudience = false,
                            ValidateLifetime = true,
                            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(File.ReadAllText(keyPath))),
                            ClockSkew = TimeSpan.Zero
                        };
                        context.Request.User = new JwtSecurityTokenHandler().ValidateToken(token, parameters, out _);
                    }
                }
                catch (Exception)
                {
                    // Invalid, expired or wrongly signed: the request stays anonymous.
                }
            }

            return Next.Invoke(context);
        }

        private static string GetToken(IOwinRequest request)
        {
            var header = request.Headers.Get("Authorization");
            if (!string.IsNullOrEmpty(header) && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return header.Substring("Bearer ".Length).Trim();
            }

            return request.Query.Get("access_token");
        }
    }
}
