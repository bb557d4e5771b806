using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.IdentityModel.Tokens;
using PlateReaderTesting;
using Sharp.Hal.Emulator;
using Sharp.Interfaces;
using Xunit;

namespace PlateReaderWeb.Tests
{
    // The PlateReader program started once for all the tests of this assembly: its web host secured with a
    // self-signed certificate of its own certificate manager (User.config: UseHttps and its thumbprint),
    // the JWT key and HA1 files at the paths of its settings, and the anonymous read trigger allowed.
    public sealed class StartedPlateReader : PlateReaderProgram
    {
        public const int HttpPort = 18680;
        public const int HttpsPort = 19043;
        public const string JwtKey = "the plate reader web tests' shared secret key";
        public readonly X509Certificate2 Certificate;
        public static readonly string OwnAddress = Network.GetIpAddress(AddressFamily.InterNetwork).Equals(IPAddress.None)
            ? IPAddress.Loopback.ToString() : Network.GetIpAddress(AddressFamily.InterNetwork).ToString();

        public StartedPlateReader()
        {
            var files = HardwareAbstractionFactory.Current.Files;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(files.JWTKeyPath)));
            File.WriteAllText(files.JWTKeyPath, JwtKey);
            File.WriteAllText(files.HA1Path, "admin:Sharp:" + Md5("admin:Sharp:secret") + Environment.NewLine);

            // The unit's own certificate names the address it calls itself on (image capture's hub
            // connection); Mono's TLS checks an address against the certificate's DNS names only.
            Certificate = new CertificateManager().GenerateSelfSignedCertificate(new SelfSignedCertificationRequest
            {
                ServerName = OwnAddress, IPv4Address = OwnAddress, IPv6Addresses = new string[0], FriendlyName = "SelfSigned", Validity = 1
            });
            // This machine trusts it as a root, as a Windows unit's Trusted Root store would: Mono's TLS
            // takes its roots from Mono's own trust store (what cert-sync --user fills), not X509Store Root.
            // A root of the same subject left by a killed run would keep this one out (same file name).
            UseMonoTrustStore("Remove");
            UseMonoTrustStore("Import");
            Start(HttpPort, HttpsPort, configuration =>
            {
                configuration.PortalSecurityConfiguration.UseHttps = true;
                configuration.PortalSecurityConfiguration.CertificateType = CertificateType.SelfSigned;
                configuration.PortalSecurityConfiguration.ActiveCertificateThumbprint = Certificate.Thumbprint;
                configuration.SecuritySettings.AllowReadTriggerFromApi = true;
                configuration.ReadModeConfiguration.ReadingMode = ReadingMode.Single;
                // Reads are kept for the Integration API's reads route on the SmartFusion extension with API storage on.
                configuration.CurrentExtension = SharpExtensions.SmartFusionExtension.Guid;
                configuration.UseApiStorage = true;
            });
        }

        public override void Dispose()
        {
            base.Dispose();
            UseMonoTrustStore("Remove");
        }

        private void UseMonoTrustStore(string method)
        {
            const string assembly = ", Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
            var certificateType = Type.GetType("Mono.Security.X509.X509Certificate" + assembly, true);
            var stores = Type.GetType("Mono.Security.X509.X509StoreManager" + assembly, true).GetProperty("NewCurrentUser").GetValue(null);
            var trustedRoot = stores.GetType().GetProperty("TrustedRoot").GetValue(stores);
            trustedRoot.GetType().GetMethod(method, new[] { certificateType }).Invoke(trustedRoot, new[] { Activator.CreateInstance(certificateType, Certificate.RawData) });
        }

        internal static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }

    public class WebHostTests : IClassFixture<StartedPlateReader>
    {
        private readonly StartedPlateReader m_program;

        public WebHostTests(StartedPlateReader program)
        {
            m_program = program;
        }

        [Fact]
        public void HttpGoesToHttpsWhereTheConfiguredCertificateServesAndOnlyAJwtOfTheKeyFileOrTheUnitItselfGetsIn()
        {
            var overHttp = Send("GET", "portal/properties", null, false);
            var anonymous = Send("GET", "portal/properties");
            var withToken = Send("GET", "portal/properties", Bearer());
            var otherKey = Send("GET", "portal/properties", Bearer("not the key of the key file"));
            var fromItself = Send("GET", "portal/properties", null, true, IPAddress.Loopback);

            Assert.Equal(307, overHttp.Status);
            Assert.Equal($"https://127.0.0.1:{StartedPlateReader.HttpsPort}/api/portal/properties", overHttp.Headers["Location"]);
            Assert.Equal(m_program.Certificate.Thumbprint, anonymous.CertificateThumbprint);
            Assert.Equal(401, anonymous.Status);
            Assert.StartsWith("Digest realm=\"Sharp\"", anonymous.Headers["WWW-Authenticate"]);
            Assert.Equal("max-age=31536000", anonymous.Headers["Strict-Transport-Security"]);
            Assert.Equal("nosniff", anonymous.Headers["X-Content-Type-Options"]);
            Assert.Equal("SAMEORIGIN", anonymous.Headers["X-Frame-Options"]);
            Assert.Equal(401, otherKey.Status);
            Assert.Equal(200, withToken.Status);
            Assert.Equal(200, fromItself.Status);
        }

        [Fact]
        public void ThePortalDescribesTheStartedUnitAndHandsOutItsCertificate()
        {
            var properties = Send("GET", "portal/properties", Bearer());
            var certificate = Send("GET", "portal/certificate.cer?thumbprint=" + m_program.Certificate.Thumbprint);
            var generated = Send("GET", "portal/generatedcertificate.cer");

            Assert.Contains("\"SerialNumber\":\"SIM0001\"", properties.Body);
            Assert.Contains("\"Lpr Camera, 320x240, -\"", properties.Body);
            Assert.Equal(200, certificate.Status);
            Assert.Equal(m_program.Certificate.RawData, certificate.BodyBytes);
            Assert.Equal(m_program.Certificate.RawData, generated.BodyBytes);
        }

        [Fact]
        public void AnAnonymousTriggerReadsWithTheStartedPlateReadersCameraAndTheReadsRouteServesTheRead()
        {
            var before = DateTime.Now;
            var triggered = Send("PUT", "reads/trigger/cameraname/Lpr%20Camera");

            Assert.Equal(200, triggered.Status);
            var deadline = DateTime.Now.AddSeconds(30);
            string reads;
            do
            {
                System.Threading.Thread.Sleep(500);
                reads = Send("GET", "reads?$orderby=TimeStamp%20desc&$top=1&$select=PlateRead,TimeStamp", Bearer()).Body;
            }
            while (reads == "[]" && DateTime.Now < deadline);
            Assert.Matches("^\\[\\{\"PlateRead\":\"[A-Z0-9]+\"", reads);
        }

        [Fact]
        public void ABodylessTriggerGetsTheListenersLengthRequiredYetReadsAndTheProgramKeepsServing()
        {
            // Until the program's store is ready (and while it writes a read) the route answers an error, counted -1.
            var before = -1;
            Assert.True(PlateReaderProgram.WaitUntil(() => (before = ReadCount()) >= 0, 30), m_program.Log);
            var triggered = Send("PUT", "reads/trigger/cameraname/Lpr%20Camera", bodyless: true);

            Assert.Equal(411, triggered.Status);
            Assert.True(PlateReaderProgram.WaitUntil(() => ReadCount() > before, 30), m_program.Log);
            Assert.Equal(200, Send("GET", "portal/properties", Bearer()).Status);
        }

        [Fact]
        public async Task ThePerformanceHubPushesTheMachinesMemoryToTheUnitsOwnPortal()
        {
            using (var connection = new HubConnection($"https://{StartedPlateReader.OwnAddress}:{StartedPlateReader.HttpsPort}/api/signalr", false))
            {
                var hub = connection.CreateHubProxy("PerformanceHub");
                var pushed = new TaskCompletionSource<Newtonsoft.Json.Linq.JToken>();
                hub.On<Newtonsoft.Json.Linq.JToken>("RamUsage", ram => pushed.TrySetResult(ram));
                await connection.Start();

                Assert.Same(pushed.Task, await Task.WhenAny(pushed.Task, Task.Delay(15000)));
                var ram = await pushed.Task;
                Assert.True((long)ram["TotalSpace"] > 0, ram.ToString());
            }
        }

        [Fact]
        public async Task AnImageCaptureRecordsTheLprCamerasFramesIntoTheZipItDownloads()
        {
            var jwt = Bearer().Substring("Authorization: Bearer ".Length);
            var url = $"https://{StartedPlateReader.OwnAddress}:{StartedPlateReader.HttpsPort}/api/portal/";
            string token;
            using (var register = new WebClient())
            {
                register.Headers[HttpRequestHeader.ContentType] = "application/json";
                register.Headers[HttpRequestHeader.Authorization] = "Bearer " + jwt;
                token = register.UploadString(url + "registerImageCapture?feedType=LiveImages&minutesToRecord=1", "[\"Lpr Camera\"]");
            }

            var download = new WebClient().DownloadDataTaskAsync(url + $"downloadCapturedImages?bearer={jwt}&token={token}");
            // The capture starts with the download (its hub connection first): stopped once a frame is in the zip.
            Assert.True(await Task.Run(() => PlateReaderProgram.WaitUntil(() => m_program.Log.Contains("Writing '00001 - Description.xml'"), 60)), m_program.Log);
            var stopped = Send("POST", "portal/stopImageCapture/" + token, Bearer());

            Assert.Equal(200, stopped.Status);
            using (var zip = new System.IO.Compression.ZipArchive(new MemoryStream(await download)))
            {
                var frame = zip.GetEntry("00001 - LPR.png");
                Assert.NotNull(frame);
                var png = new byte[4];
                using (var stream = frame.Open())
                {
                    stream.Read(png, 0, 4);
                }
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png);
                Assert.Contains(zip.Entries, e => e.Name == "00001 - Description.xml" && e.Length > 0);
            }
        }

        [Fact]
        public async Task AnImageCaptureOfTheContextCameraAloneRecordsItsFramesIntoTheZip()
        {
            var jwt = Bearer().Substring("Authorization: Bearer ".Length);
            var url = $"https://{StartedPlateReader.OwnAddress}:{StartedPlateReader.HttpsPort}/api/portal/";
            string token;
            using (var register = new WebClient())
            {
                register.Headers[HttpRequestHeader.ContentType] = "application/json";
                register.Headers[HttpRequestHeader.Authorization] = "Bearer " + jwt;
                token = register.UploadString(url + "registerImageCapture?feedType=LiveImages&minutesToRecord=1", "[\"Context Camera\"]");
            }

            var download = new WebClient().DownloadDataTaskAsync(url + $"downloadCapturedImages?bearer={jwt}&token={token}");
            // No LPR image comes with the context camera's frames: each frame is written on its own.
            Assert.True(await Task.Run(() => PlateReaderProgram.WaitUntil(() => m_program.Log.Contains("Writing '00001 - Context.jpg'"), 60)), m_program.Log);
            Assert.Equal(200, Send("POST", "portal/stopImageCapture/" + token, Bearer()).Status);

            using (var zip = new System.IO.Compression.ZipArchive(new MemoryStream(await download)))
            {
                Assert.Contains(zip.Entries, e => e.Name == "00001 - Context.jpg" && e.Length > 0);
            }
        }

        private static string Bearer(string key = StartedPlateReader.JwtKey)
        {
            var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256);
            var token = new JwtSecurityToken(claims: new[] { new System.Security.Claims.Claim("name", "tester") },
                                             expires: DateTime.UtcNow.AddMinutes(5), signingCredentials: credentials);
            return "Authorization: Bearer " + new JwtSecurityTokenHandler().WriteToken(token);
        }

        private static int ReadCount()
        {
            var body = Send("GET", "reads?$select=PlateRead", Bearer()).Body;
            return body.TrimStart().StartsWith("[") ? Newtonsoft.Json.Linq.JArray.Parse(body).Count : -1;
        }

        // Plain HTTP/1.1 (over TLS on the https port) from a chosen loopback address: from 127.0.0.2 the
        // program sees another machine's request (its own address is 127.0.0.1).
        private static Response Send(string method, string path, string header = null, bool secure = true, IPAddress from = null, bool bodyless = false)
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Bind(new IPEndPoint(from ?? IPAddress.Parse("127.0.0.2"), 0));
                var port = secure ? StartedPlateReader.HttpsPort : StartedPlateReader.HttpPort;
                socket.Connect(IPAddress.Loopback, port);
                Stream stream = new NetworkStream(socket, true);
                if (secure)
                {
                    var ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => true);
                    ssl.AuthenticateAsClient("127.0.0.1");
                    stream = ssl;
                }
                using (stream)
                {
                    var request = $"{method} /api/{path} HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\n" + (header == null ? "" : header + "\r\n") + (method == "GET" || bodyless ? "" : "Content-Length: 0\r\n") + "Connection: close\r\n\r\n";
                    var bytes = Encoding.ASCII.GetBytes(request);
                    stream.Write(bytes, 0, bytes.Length);
                    var received = new MemoryStream();
                    stream.CopyTo(received);
                    var text = Encoding.UTF8.GetString(received.ToArray());
                    var parts = text.Split(new[] { "\r\n\r\n" }, 2, StringSplitOptions.None);
                    var lines = parts[0].Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                        .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
                    var all = received.ToArray();
                    var bodyStart = Encoding.ASCII.GetString(all).IndexOf("\r\n\r\n") + 4;
                    return new Response
                    {
                        Status = int.Parse(lines[0].Split(' ')[1]), Headers = headers, Body = parts.Length > 1 ? parts[1] : "",
                        BodyBytes = all.Skip(bodyStart).ToArray(), CertificateThumbprint = (stream as SslStream)?.RemoteCertificate?.GetCertHashString()
                    };
                }
            }
        }

        private sealed class Response
        {
            public int Status;
            public Dictionary<string, string> Headers;
            public string Body;
            public byte[] BodyBytes;
            public string CertificateThumbprint;
        }
    }
}
