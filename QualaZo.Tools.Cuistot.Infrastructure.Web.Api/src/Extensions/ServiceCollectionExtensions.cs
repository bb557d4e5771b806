/*
 * Registers the Web API's services on the dependency-injection container: request validators, JWT
 * bearer authentication read from a key file, a claim-based default authorization policy and the
 * Swagger document. Each method is independent and is called on the service collection at startup;
 * the authentication and authorization parts work as a pair, since the claims left intact by
 * authentication are the ones the policy checks. Authentication is only registered when the
 * configured key file exists.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Exceptions;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Constants;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1;
using QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Validators;
using FluentValidation;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;
using Unit = MediatR.Unit;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Extensions
{
    /// <summary>
    /// IServiceCollectionExtensions 
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Add Services
        /// </summary>
        /// <param name="services"></param>
        public static void AddInfrastructureWebApiLayer(this IServiceCollection services)
        {
            // Transient lifetime gives a fresh validator on every resolution, so validators must
            // keep no state between requests.
            services.AddTransient<IValidator<CreatePackagePushRequestViewModel>, CreatePackagePushRequestViewModelValidator>();
            services.AddTransient<IValidator<CookbookViewModel>, CookbookViewModelValidator>();
            services.AddTransient<IValidator<PackageChunkRequestViewModel>, PackageChunkRequestViewModelValidator>();
            services.AddTransient<IValidator<RescheduleCookbookDownloadRequestViewModel>, RescheduleCookbookDownloadRequestViewModelValidator>();
            services.AddTransient<IValidator<RescheduleCookbookExecutionRequestViewModel>, RescheduleCookbookExecutionRequestViewModelValidator>();
            services.AddTransient<IValidator<CompletePackagePushRequestViewModel>, CompletePackagePushRequestViewModelValidator>();
        }

        /// <summary>
        /// Configure authentication
        /// </summary>
        /// <param name="services">The services.</param>
        /// <param name="configuration">The configuration.</param>
        public static void ConfigureAuthentication(this IServiceCollection services, IConfiguration configuration)
        {
            // A missing "JWTKeyPath" setting yields null, which File.Exists treats as false, so no
            // authentication schemes are added at all.
            var jwtKeyPath = configuration.GetValue<string>("JWTKeyPath");
            if (File.Exists(jwtKeyPath))
            {
                // The whole text of the key file, encoded as UTF-8 bytes, is the symmetric signing
                // key; a trailing newline in the file becomes part of the key.
                var sharedKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(File.ReadAllText(jwtKeyPath)));
                // Clearing the process-wide inbound map keeps claim types exactly as written in
                // the token, which is why ConfigureAuthorization can match the short names
                // "userId" and "isrefresh".
                JwtSecurityTokenHandler.DefaultInboundClaimTypeMap.Clear();
                services
                    .AddAuthentication(options =>
                    {
                        // Setting all three defaults to the bearer scheme makes it handle
                        // authentication and challenges without endpoints naming a scheme.
                        options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                        options.DefaultScheme = JwtBearerDefaults.AuthenticationScheme;
                        options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
                    })
                    .AddJwtBearer(cfg =>
                    {
                        cfg.RequireHttpsMetadata = false;
                        // Keeps the raw token in the authentication properties so later code can
                        // read it back.
                        cfg.SaveToken = true;

                        // Only the signature and the lifetime are checked; issuer and audience are
                        // accepted as given.
                        cfg.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                        {
                            ValidateIssuer = false,
                            ValidateAudience = false,
                            ValidateLifetime = true,
                            IssuerSigningKey = sharedKey,
                            ClockSkew = TimeSpan.Zero
                        };

                        // ClockSkew of zero means a token is rejected exactly at its expiry
                        // instead of after the default grace period.
                        cfg.Events = new JwtBearerEvents
                        {
                            OnAuthenticationFailed = c =>
                            {
                                // The exact-type comparison means subclasses of these exceptions
                                // fall through to the normal failure path below.
                                if (c.Exception.GetType() == typeof(SecurityTokenExpiredException))
                                {
                                    throw new ApiErrorException(ApiErrorType.TokenExpired);
                                }
                                else if (c.Exception.GetType() == typeof(SecurityTokenInvalidSignatureException))
                                {
                                    throw new ApiErrorException(ApiErrorType.TokenSignatureInvalid);
                                }
                                // Any other failure, such as a malformed token, leaves the default
                                // bearer handling to fail authentication.
                                return Task.CompletedTask;
                            },
                            OnMessageReceived = context =>
                            {
                                // Connections to the hub may not be able to send an Authorization
                                // header, so the token can arrive in the query string instead.
                                var accessToken = context.Request.Query["access_token"];

                                // Read the token out of the query string
                                var path = context.HttpContext.Request.Path;
                                // If the request is for our hub...
                                if (!string.IsNullOrEmpty(accessToken)
                                    && (path.StartsWithSegments("/v1/updatehub")))
                                {
                                    // For example, "/v1/updatehub/negotiate?access_token=abc"
                                    // authenticates with "abc", while the same parameter on
                                    // "/v1/other" is ignored and the header is used.
                                    context.Token = accessToken;
                                }
                                return Task.CompletedTask;
                            }
                        };
                    });
            }
        }

        /// <summary>
        /// Configure authorization
        /// </summary>
        /// <param name="services">The services.</param>
        /// <param name="configuration">The configuration.</param>
        public static void ConfigureAuthorization(this IServiceCollection services, IConfiguration configuration)
        {
            // The assertion needs a "userId" claim, plus either no "isrefresh" claim or one equal
            // to "false". With userId and isrefresh "true" access is denied; with userId alone it
            // is granted; "False" is denied because the string comparison is case-sensitive.
            var policy = new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder()
                    .RequireAssertion(context =>
                    context.User.HasClaim(claim => claim.Type == "userId")
                    && (context.User.HasClaim(claim => claim.Type == "isrefresh" && claim.Value == "false")
                    || !context.User.HasClaim(claim => claim.Type == "isrefresh"))) // When a user logout, userId and refresh claim are both removed. In which case that removes the web api authorization...yet the front-end is not loaded yet.
                    .Build();

            // Default policy
            services.AddAuthorization(options =>
            {
                // The policy is registered under a name, so it applies only where that name is
                // requested.
                options.AddPolicy(AuthorizationConstants.SecurityPolicies.Default, policy);
            });
        }

        /// <summary>
        /// Configures the settings.
        /// </summary>
        /// <param name="services">The services.</param>
        /// <param name="configuration">The configuration.</param>
        public static void ConfigureSettings(this IServiceCollection services, IConfiguration configuration)
        {
        }

        /// <summary>
        /// Configures the swagger.
        /// </summary>
        /// <param name="services">The services.</param>
        /// <param name="configuration">The configuration.</param>
        public static void ConfigureSwagger(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "Cuistot API", Version = "1", Description = "Cuistot Web API" });

                // A missing setting reads as false, so the Swagger security definition is included
                // by default.
                var skipAuthentication = configuration.GetValue<bool>("SkipAuthentication");
                if (!skipAuthentication)
                {
                    // The requirement refers to the scheme by the id "Bearer", which has to match
                    // the name passed to AddSecurityDefinition.
                    var security = new OpenApiSecurityRequirement
                    {
                        { new OpenApiSecurityScheme { Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "Bearer" } }, new string[] { } },
                    };

                    c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                    {
                        Description = "JWT Authorization header using the Bearer scheme. Example: \" Bearer {token}\"",
                        Name = "Authorization",
                        In = ParameterLocation.Header,
                        Type = SecuritySchemeType.ApiKey
                    });
                    c.AddSecurityRequirement(security);
                }

                //Set the comments path for the Swagger JSON and UI.
                var xmlFile = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
                var xmlPath = Path.Combine(System.AppContext.BaseDirectory, xmlFile);
                // The path is the executing assembly's name plus ".xml" in the application base
                // directory, so the project must emit its XML documentation there.
                c.IncludeXmlComments(xmlPath);
            });
        }

        /// <summary>
        /// Binds the configuration section named after the settings type's simple name, so a class
        /// FooSettings reads from the "FooSettings" section.
        /// </summary>
        private static void ConfigureSettingsInternal<TSettings>(IServiceCollection services, IConfiguration configuration) where TSettings : class
        {
            services.Configure<TSettings>(opt =>
            {
                // Runs when the options are first built, binding matching keys onto the instance
                // the options system creates.
                configuration.GetSection(typeof(TSettings).Name).Bind(opt);
            });
        }
    }
}
