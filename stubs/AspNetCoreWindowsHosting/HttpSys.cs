// Stand-in for the HTTP.sys server of ASP.NET Core (Windows-only): UseHttpSys serves the host's URLs with Kestrel,
// https ones with a self-signed certificate made for this machine.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.HttpSys;

namespace Microsoft.AspNetCore.Server.HttpSys
{
    public enum AuthenticationSchemes
    {
        None = 0,
        Basic = 1,
        NTLM = 4,
        Negotiate = 8,
        Kerberos = 16
    }

    public class AuthenticationManager
    {
        public AuthenticationSchemes Schemes { get; set; }
        public bool AllowAnonymous { get; set; } = true;
    }

    public class HttpSysOptions
    {
        public AuthenticationManager Authentication { get; } = new AuthenticationManager();
    }
}

namespace Microsoft.AspNetCore.Hosting
{
    public static class WebHostBuilderHttpSysExtensions
    {
        public static IWebHostBuilder UseHttpSys(this IWebHostBuilder hostBuilder, Action<HttpSysOptions> options)
        {
            options(new HttpSysOptions());
            return hostBuilder.UseKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = CreateSelfSignedCertificate()));
        }

        private static X509Certificate2 CreateSelfSignedCertificate()
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + Environment.MachineName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }
    }
}
