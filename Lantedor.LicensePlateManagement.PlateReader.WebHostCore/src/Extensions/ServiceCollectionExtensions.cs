/*
 * Wires the Web API layer into the ASP.NET Core service collection and sets up JWT bearer
 * authentication. Most components are resolved once from an already built Autofac container and
 * added as singleton instances, so ASP.NET Core consumers get that exact resolved object whatever
 * its Autofac lifetime. AddWebApiLayer also publishes the plate reader manager's encoding type
 * through a process environment variable. AddJwtAuthentication reads a symmetric signing key from
 * a file and registers no authentication scheme at all when that file is missing.
 */
using Autofac;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Constants;
using Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Infrastructure;
using Lantedor.LicensePlateManagement.Sharp.Common.Enumerations;
using Lantedor.LicensePlateManagement.Sharp.Common.Exceptions;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Sharp.Hal.Emulator;
using Sharp.Infrastructure.Persistence;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static void AddWebApiLayer(this IServiceCollection services, IContainer container)
        {
            // Unlike the entries below, ReadStreamersManager is built by the ASP.NET Core
            // container itself, once for the application's lifetime.
            services.AddSingleton<IReadStreamersManager, ReadStreamersManager>();
            // Each Resolve runs here, at registration time, so the Autofac container must already
            // hold these components when this method is called.
            services.AddSingleton(container.Resolve<IPlateReaderManager>());
            services.AddSingleton(container.Resolve<IStorageManager>());
            services.AddSingleton(container.Resolve<Configuration.IO.IFileSystem>());
            services.AddSingleton(container.Resolve<IPlateReader>());
            services.AddSingleton(container.Resolve<Configuration.IHardwareConfiguration>());
            services.AddSingleton(container.Resolve<IUnit>());
            services.AddSingleton(container.Resolve<PlatesContext>());
            IPlateReaderManager engineManager = container.Resolve<IPlateReaderManager>();
            // Stores the encoding type's ToString text in the process environment variable
            // EncodingType, where any later code in the process can read it.
            System.Environment.SetEnvironmentVariable("EncodingType", engineManager.EncodingType.ToString());
        }

        public static void AddJwtAuthentication(this IServiceCollection services)
        {
            string keyPath = HardwareAbstractionFactory.Current.Files.JWTKeyPath;
            // With no key file, the method returns before AddAuthentication, so the host runs with
            // no JWT bearer scheme registered.
            if (!File.Exists(keyPath))
            {
                return;
            }

            // The key file's entire text, taken as UTF-8 bytes, is the shared signing key, so
            // token issuers must sign with that same text.
            SymmetricSecurityKey sharedKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(File.ReadAllText(keyPath)));

            // Clearing this static map keeps claim types exactly as named in the token, for
            // example "sub" stays "sub" rather than being mapped to a long URI claim type; the
            // change applies process-wide.
            JwtSecurityTokenHandler.DefaultInboundClaimTypeMap.Clear();
            services
                .AddAuthentication(options =>
                {
                    // All three defaults name "Bearer", the scheme name AddJwtBearer registers
                    // when none is given.
                    options.DefaultAuthenticateScheme = "Bearer";
                    options.DefaultScheme = "Bearer";
                    options.DefaultChallengeScheme = "Bearer";
                })
                .AddJwtBearer(cfg =>
                {
                    cfg.RequireHttpsMetadata = false;
                    cfg.SaveToken = true;
                    // Only the signature and the lifetime are checked, and any issuer or audience
                    // is accepted; with ClockSkew zero a token fails the instant its expiry
                    // passes, with no grace period.
                    cfg.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = false,
                        ValidateAudience = false,
                        ValidateLifetime = true,
                        IssuerSigningKey = sharedKey,
                        ClockSkew = System.TimeSpan.Zero,
                    };
                    cfg.Events = new JwtBearerEvents
                    {
                        OnAuthenticationFailed = c =>
                        {
                            // These are exact type matches, so subclasses fall through; a match
                            // throws ApiErrorException out of the authentication handler, while
                            // other failures return and get the ordinary failed-authentication
                            // handling.
                            if (c.Exception.GetType() == typeof(SecurityTokenExpiredException))
                            {
                                throw new ApiErrorException(ApiErrorType.InvalidToken);
                            }
                            if (c.Exception.GetType() == typeof(SecurityTokenInvalidSignatureException))
                            {
                                throw new ApiErrorException(ApiErrorType.InvalidTokenSignature);
                            }
                            return Task.CompletedTask;
                        },

                        OnMessageReceived = context =>
                        {
                            var accessToken = context.Request.Query["access_token"];

                            // If the request is for our hub...
                            var path = context.HttpContext.Request.Path;
                            // A query-string token is used only for paths under /v1/livereadhub;
                            // on every other path the token must come from the Authorization
                            // header.
                            if (!string.IsNullOrEmpty(accessToken) && (path.StartsWithSegments("/v1/livereadhub")))
                            {
                                // Read the token out of the query string
                                context.Token = accessToken;
                            }
                            return Task.CompletedTask;
                        },
                    };
                });
        }
    }
}
