using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.IdentityModel.Tokens;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Configurations;
using QualaZo.Tools.Cuistot.Infrastructure.Implementations;
using WebApiProgram = QualaZo.Tools.Cuistot.Infrastructure.Web.Api.Program;

namespace Cuistot.Tests
{
    /// <summary>
    /// The web host as the launcher starts it (shipped appsettings.json), on a free loopback port, with
    /// its paths, JWT key and package signing certificate pointed at a temporary folder.
    /// </summary>
    public sealed class CuistotHost : IDisposable
    {
        public const string JwtKey = "a shared key of the tests, long enough for HMAC-SHA256";

        private readonly IWebHost m_host;

        static CuistotHost()
        {
            // One folder of stand-in state (file-backed registry, service table, calls of the stand-in programs) per test run.
            StandInState = Path.Combine(Path.GetTempPath(), "cuistot-tests-standins-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("CUISTOT_STANDIN_STATE", StandInState);
            // The native kernel32 stand-in reads the process environment, which SetEnvironmentVariable leaves alone off Windows.
            setenv("CUISTOT_STANDIN_STATE", StandInState, 1);
            // The UDP log sender writes to the port the SharpLoggerPort variable names: a free one here.
            LogListener = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
            Environment.SetEnvironmentVariable("SharpLoggerPort", ((System.Net.IPEndPoint)LogListener.Client.LocalEndPoint).Port.ToString());
            // The stand-ins of the Windows programs (sc.exe, taskkill.exe, shutdown.exe...) are found on the PATH, as the README starts the program.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(AppContext.BaseDirectory, "windows-programs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public static string StandInState { get; }

        public static System.Net.Sockets.UdpClient LogListener { get; }

        public CuistotHost() : this(null)
        {
        }

        /// <summary>A host started again on the folder of <paramref name="earlier"/> (database, storage, key, signer), as after a restart.</summary>
        internal CuistotHost(CuistotHost earlier)
        {
            Root = earlier?.Root ?? Path.Combine(Path.GetTempPath(), "cuistot-tests-" + Guid.NewGuid().ToString("N"));
            SigningKey = earlier?.SigningKey ?? RSA.Create(2048);
            if (earlier == null)
            {
                Directory.CreateDirectory(Root);
                File.WriteAllText(Path.Combine(Root, "jwt.key"), JwtKey);
                var certificate = new CertificateRequest("CN=Cuistot test signer", SigningKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                File.WriteAllBytes(Path.Combine(Root, "signer.cer"), certificate.Export(X509ContentType.Cert));
            }

            var args = new[]
            {
                "--Kestrel:Endpoints:Http:Url=http://127.0.0.1:0",
                $"--ConnectionStrings:CuistotDatabase=Data Source={Path.Combine(Root, "cuistot.db")}",
                $"--JWTKeyPath={Path.Combine(Root, "jwt.key")}",
                $"--CuistotCore:PackageUploadTransferPath={Path.Combine(Root, "upload")}",
                $"--CuistotCore:PackageDownloadTransferPath={Path.Combine(Root, "download")}",
                $"--CuistotCore:PackageStoragePath={Path.Combine(Root, "storage")}",
                $"--CuistotCore:PackageCachePath={Path.Combine(Root, "inventory.json")}",
                "--CuistotCore:OverridePublicSignature=true",
                $"--CuistotCore:OverridePublicSignatureCertificatePath={Path.Combine(Root, "signer.cer")}"
            };

            // As the launcher does: a readable log file (here in the temporary folder).
            var logger = new LoggerManager();
            logger.RegisterLogStore(new ReadableFileLogStore(Path.Combine(Root, "Cuistot")), GenericLogConfig.VerboseLog);

            m_host = WebApiProgram.BuildWebHost(logger, args, AppContext.BaseDirectory);
            m_host.Start();
            var address = m_host.ServerFeatures.Get<IServerAddressesFeature>().Addresses.First();
            Client = new HttpClient { BaseAddress = new Uri(address), Timeout = TimeSpan.FromSeconds(60) };
            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", CreateToken(JwtKey));
        }

        public string Root { get; }

        public RSA SigningKey { get; }

        /// <summary>A client that sends a valid bearer token.</summary>
        public HttpClient Client { get; }

        public static string CreateToken(string key)
        {
            var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256);
            var token = new JwtSecurityToken(claims: new[] { new Claim("userId", "tester") },
                expires: DateTime.UtcNow.AddHours(1), signingCredentials: credentials);
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        /// <summary>
        /// Writes a .gpack (zip of manifest.json, Update.recipe and the <paramref name="entries"/>) signed in the GS01 format:
        /// the signature of (lower-case file name + archive) followed by its length and "GS01".
        /// </summary>
        public string CreateSignedPackage(string fileName, string packageName, string version, string recipe, string dependencies = "{}", string payloads = "[]", params (string Name, string Content)[] entries)
        {
            var path = Path.Combine(Root, fileName);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open()))
                {
                    writer.Write($"{{\"PackageName\":\"{packageName}\",\"PackageVersion\":\"{version}\",\"PackageDescription\":\"test package\",\"Dependencies\":{dependencies},\"Payloads\":{payloads}}}");
                }

                using (var writer = new StreamWriter(zip.CreateEntry("Update.recipe").Open()))
                {
                    writer.Write(recipe);
                }

                foreach (var entry in entries)
                {
                    using var writer = new StreamWriter(zip.CreateEntry(entry.Name).Open());
                    writer.Write(entry.Content);
                }
            }

            var data = File.ReadAllBytes(path);
            var signature = SigningKey.SignData(Encoding.UTF8.GetBytes(fileName.ToLowerInvariant()).Concat(data).ToArray(),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using (var stream = new FileStream(path, FileMode.Append))
            {
                stream.Write(signature, 0, signature.Length);
                stream.Write(BitConverter.GetBytes(signature.Length), 0, 4);
                stream.Write(Encoding.ASCII.GetBytes("GS01"), 0, 4);
            }

            return path;
        }

        /// <summary>
        /// Schedules a cookbook due now whose one package is pulled from a signed .gpack file holding
        /// <paramref name="recipe"/>, and waits until the package is run; returns the package as the API shows it.
        /// </summary>
        public async Task<JObject> CookAsync(string packageName, string recipe, Action<string> tamper = null, string dependencies = "{}", Func<bool> finished = null, string payloads = "[]", params (string Name, string Content)[] entries)
        {
            var package = CreateSignedPackage($"{packageName}_1.0.0.gpack", packageName, "1.0.0", recipe, dependencies, payloads, entries);
            tamper?.Invoke(package);
            var body = new JObject
            {
                ["description"] = "cookbook of " + packageName,
                ["scheduledDownloadTimeUtc"] = DateTimeOffset.UtcNow,
                ["scheduledExecutionTimeUtc"] = DateTimeOffset.UtcNow,
                ["packages"] = new JArray(new JObject { ["name"] = packageName, ["version"] = "1.0.0", ["sourceUri"] = new Uri(package).AbsoluteUri })
            };
            var response = await Client.PostAsync("api/v1/cookbooks", new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            return await WaitForPackageAsync((string)JObject.Parse(await response.Content.ReadAsStringAsync())["cookbookId"], finished);
        }

        /// <summary>Waits until the one package of the cookbook <paramref name="id"/> is run; returns it as the API shows it.</summary>
        public async Task<JObject> WaitForPackageAsync(string id, Func<bool> finished = null)
        {
            for (var i = 0; ; i++)
            {
                var cookbook = JObject.Parse(await Client.GetStringAsync($"api/v1/cookbooks/{id}"));
                var status = (int)cookbook["packages"][0]["status"];
                // Skipped, Succeeded, Failed, FailedPull
                if (status >= 5 || (finished != null && finished()) || i == 120)
                {
                    return (JObject)cookbook["packages"][0];
                }

                await Task.Delay(500);
            }
        }

        public void Dispose()
        {
            Client.Dispose();
            m_host.StopAsync().GetAwaiter().GetResult();
            m_host.Dispose();
        }
    }
}
