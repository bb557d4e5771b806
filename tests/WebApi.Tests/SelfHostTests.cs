using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Cryptography;
using System.Text;
using Autofac;
using Autofac.Integration.WebApi;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Entities;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.PlateReader.WebService.Hosting;
using Lantedor.LicensePlateManagement.PlateReader.WebService.Utilities;
using Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO;
using Autofac.Integration.SignalR;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Hubs;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models;
using Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Hubs;
using Lantedor.LicensePlateManagement.PlateReader.DaldeNia;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.Sharp.Hal.Factory;
using Sharp.Hal.Emulator;
using System.Net.Http;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Infrastructure;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using QualaZo.Common.Objects.PlateReader.Interface;
using Sharp.Infrastructure.Persistence;
using Sharp.Interfaces;
using Xunit;

namespace WebApi.Tests
{
    // The web host as the plate reader starts it: the controllers of the three API assemblies registered by name,
    // SelfHost.Configure(container), then WebAppFactory.CreateWebApp on the configured addresses
    // (ports above 1024 here), with the plates store on a SQLite file.
    public sealed class WebHostFixture : IDisposable
    {
        public const int Port = 18480;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "WebApiTests", Guid.NewGuid().ToString("N"));
        private readonly IContainer m_container;
        private readonly IWebApp m_webApp;

        public WebHostFixture()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText("jwtkey.txt", "the web api tests' shared secret key");
            File.WriteAllText("ha1.txt", "tester:Sharp:" + SelfHostTests.Md5("tester:Sharp:secret") + Environment.NewLine);

            var database = Path.Combine(Folder, "StoreAndForward.db");
            var builder = new ContainerBuilder();
            builder.RegisterApiControllers(Assembly.Load("Sharp.Api.Portal")).PropertiesAutowired();
            builder.RegisterApiControllers(Assembly.Load("Sharp.Api.DaldeNia")).PropertiesAutowired();
            builder.RegisterApiControllers(Assembly.Load("Sharp.Api.Integration")).PropertiesAutowired();
            builder.Register<PlatesContext>(c =>
            {
                var context = new PlatesContext(new DbContextOptionsBuilder<PlatesContext>().UseSqlite($"Data Source={database}", null).Options);
                context.Database.EnsureCreated();
                return context;
            });
            builder.RegisterType<PlatesRepository>().As<IPlatesRepository>().SingleInstance();
            builder.RegisterType<DiskManagement>().As<IDiskManagement>();
            builder.RegisterType<FileSystem>().As<IFileSystem>();
            builder.RegisterInstance((IPlateReader)PlateReader.GetTransparentProxy()).As<IPlateReader>();
            builder.RegisterInstance((IPlateReaderManager)PlateReaderManager.GetTransparentProxy()).As<IPlateReaderManager>();
            builder.RegisterInstance((IStorageManager)new CallRecorder(typeof(IStorageManager)).GetTransparentProxy()).As<IStorageManager>();
            builder.RegisterType<RecoverySubscriptionManager>().As<IRecoverySubscriptionManager>().PropertiesAutowired().SingleInstance();
            builder.RegisterType<RecoveryHub>().PropertiesAutowired();
            builder.RegisterType<LiveReadWatcher>().As<ILiveReadWatcher>().PropertiesAutowired();
            builder.RegisterType<LiveReadHub>().PropertiesAutowired();
            builder.RegisterType<ImageFeedSubscriptionManager>().As<IImageFeedSubscriptionManager>().SingleInstance();
            builder.RegisterInstance(new HardwareConfiguration()).As<IHardwareConfiguration>();
            builder.RegisterType<UnitFactory>().As<IUnitFactory>().AsSelf().PropertiesAutowired(PropertyWiringOptions.AllowCircularDependencies);
            builder.RegisterType<Unit>().As<IUnit>().AsSelf().ExternallyOwned().SingleInstance();
            builder.RegisterType<AutofacDependencyResolver>().As<IDependencyResolver>().SingleInstance();
            builder.RegisterType<ConnectionManager>().As<IConnectionManager>().SingleInstance();
            m_container = builder.Build();
            HalClientFactory.Configure(conf => conf.SetUniqueClientInstance(new SharpEvoEmulatedHalClient()));
            PlateReaderManager.Returns["get_PlateReader"] = PlateReader.GetTransparentProxy();
            PlateReader.Returns["get_VersionInfo"] = new VersionInfo(new Hardware("SharpEVO"));
            // As the plate reader manager's Initialize does: the factory fills the unit the .cgi routes serve.
            m_container.Resolve<IUnitFactory>().CreateUnitFromPlateReader();

            SelfHost.Configure(m_container);
            m_webApp = WebAppFactory.CreateWebApp(null, null, new Config($"http://+:{Port}/api/", $"http://+:{Port + 1}/api/"));
        }

        public IPlatesRepository Plates => m_container.Resolve<IPlatesRepository>();

        public readonly CallRecorder PlateReader = new CallRecorder(typeof(IPlateReader));

        public readonly CallRecorder PlateReaderManager = new CallRecorder(typeof(IPlateReaderManager));

        public void Dispose()
        {
            // The hubs' last requests end once their clients have gone: on Mono, OWIN's listener ends the process
            // when a request still running at its close fails.
            System.Threading.Thread.Sleep(2000);
            m_webApp.Dispose();
            m_container.Dispose();
        }

        private sealed class Config : IWebAppConfig
        {
            public Config(string primary, string secondary)
            {
                PrimaryHostUrl = primary;
                SecondaryHostUrl = secondary;
            }

            public string CertificateThumbprint => null;
            public string PrimaryHostUrl { get; }
            public string SecondaryHostUrl { get; }
            public bool IsSecured => false;
            public uint PrimaryPort => Port;
            public string PrimaryScheme => "http";
            public uint SecondaryPort => Port + 1;
            public string SecondaryScheme => "http";
            public ICertificateManager CertificateManager => null;
            public void Prefer() { }
        }
    }

    // Stands in for the program's plate reader: records the calls it gets.
    public sealed class CallRecorder : RealProxy
    {
        public readonly List<string> Calls = new List<string>();

        public readonly Dictionary<string, Delegate> Handlers = new Dictionary<string, Delegate>();

        public readonly Dictionary<string, object> Returns = new Dictionary<string, object>();

        public CallRecorder(Type type)
            : base(type)
        {
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            Calls.Add($"{call.MethodName}({string.Join(",", call.Args)})");
            if (call.MethodName.StartsWith("add_"))
            {
                var name = call.MethodName.Substring(4);
                Handlers[name] = Delegate.Combine(Handlers.TryGetValue(name, out var others) ? others : null, (Delegate)call.Args[0]);
            }
            var returnType = ((MethodInfo)call.MethodBase).ReturnType;
            var result = returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
            if (Returns.TryGetValue(call.MethodName, out var given))
            {
                result = given;
            }
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }
    }

    public class SelfHostTests : IClassFixture<WebHostFixture>
    {
        private readonly WebHostFixture m_host;

        public SelfHostTests(WebHostFixture host)
        {
            m_host = host;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AJwtSignedWithTheKeyFileIsAcceptedInTheHeaderOrTheQuery(bool inHeader)
        {
            var token = MintToken(File.ReadAllText("jwtkey.txt"));
            var response = inHeader
                ? Get("diskmanagement/nbOfReads", "Authorization: Bearer " + token)
                : Get("diskmanagement/nbOfReads?access_token=" + token);

            Assert.Equal(200, response.Status);
        }

        [Fact]
        public void OtherRequestsAreRefusedWithADigestChallengeAndTheSecurityHeaders()
        {
            var anonymous = Get("diskmanagement/nbOfReads");
            var otherKey = Get("diskmanagement/nbOfReads", "Authorization: Bearer " + MintToken("not the key of the key file"));

            Assert.Equal(401, anonymous.Status);
            Assert.Equal(401, otherKey.Status);
            Assert.StartsWith("Digest realm=\"Sharp\"", anonymous.Headers["WWW-Authenticate"]);
            Assert.Equal("nosniff", anonymous.Headers["X-Content-Type-Options"]);
            Assert.Equal("SAMEORIGIN", anonymous.Headers["X-Frame-Options"]);
        }

        [Theory]
        [InlineData("secret", 200)]
        [InlineData("wrong", 401)]
        public void DigestIsCheckedAgainstTheHa1File(string password, int expected)
        {
            var challenge = Get("diskmanagement/nbOfReads").Headers["WWW-Authenticate"];
            var nonce = challenge.Split(new[] { "nonce=\"" }, StringSplitOptions.None)[1].Split('"')[0];
            const string uri = "/api/diskmanagement/nbOfReads";
            var answer = Md5($"{Md5("tester:Sharp:" + password)}:{nonce}:00000001:abc:auth:{Md5("GET:" + uri)}");
            var header = $"Authorization: Digest username=\"tester\", realm=\"Sharp\", nonce=\"{nonce}\", uri=\"{uri}\", qop=auth, nc=00000001, cnonce=\"abc\", response=\"{answer}\"";

            Assert.Equal(expected, Get("diskmanagement/nbOfReads", header).Status);
        }

        [Fact]
        public void TheUnitCallingItselfNeedsNoCredentials()
        {
            Assert.Equal(200, Get("diskmanagement/nbOfReads", null, IPAddress.Loopback).Status);
        }

        [Fact]
        public void DiskManagementCountsTheStoredReads()
        {
            var before = m_host.Plates.NumberOfStoredPlates();
            m_host.Plates.AddPlate(new Envelope(new Plate { Id = Guid.NewGuid(), PlateRead = "ABC123", TimeStamp = DateTime.Now }));

            var response = Get("diskmanagement/nbOfReads", "Authorization: Bearer " + MintToken(File.ReadAllText("jwtkey.txt")));

            Assert.Equal((before + 1).ToString(), response.Body);
        }

        [Fact]
        public void TheReadsRouteAnswersAnODataQueryFromTheStore()
        {
            m_host.Plates.AddPlate(new Envelope(new Plate { Id = Guid.NewGuid(), PlateRead = "ODATA1", TimeStamp = DateTime.Now }));
            m_host.Plates.AddPlate(new Envelope(new Plate { Id = Guid.NewGuid(), PlateRead = "ODATA2", TimeStamp = DateTime.Now }));

            var response = Get("reads?$filter=PlateRead%20eq%20'ODATA2'&$select=PlateRead", "Authorization: Bearer " + MintToken(File.ReadAllText("jwtkey.txt")));

            Assert.Equal(200, response.Status);
            Assert.Equal("[{\"PlateRead\":\"ODATA2\"}]", response.Body);
        }

        [Theory]
        [InlineData(false, 410)]
        [InlineData(true, 200)]
        public void AnAnonymousReadTriggerIsRefusedUnlessTheUserConfigurationAllowsIt(bool allowed, int expected)
        {
            var configuration = UserConfiguration.Default;
            configuration.SecuritySettings.AllowReadTriggerFromApi = allowed;
            File.WriteAllText("User.config", configuration.Serialize());
            m_host.PlateReader.Calls.Clear();

            var response = Send("PUT", "reads/trigger/cameraname/Lpr%20Camera%201");

            Assert.Equal(expected, response.Status);
            Assert.Equal(allowed ? new[] { "TriggerSingleRead(Lpr Camera 1)" } : new string[0], m_host.PlateReader.Calls);
        }

        [Fact]
        public async Task TheRecoveryHubPushesThePlateReadersRecoveryEvents()
        {
            using (var connection = new HubConnection($"http://127.0.0.1:{WebHostFixture.Port}/api/signalr", false))
            {
                var hub = connection.CreateHubProxy("RecoveryHub");
                var pushed = new TaskCompletionSource<TimeSpan>();
                hub.On<TimeSpan>("RecoveryTimeRemaining", remaining => pushed.TrySetResult(remaining));
                await connection.Start();

                // The first client subscribes the hub to the plate reader manager's recovery events.
                var handler = (Action<TimeSpan>)m_host.PlateReaderManager.Handlers["RecoveryTimeRemaining"];
                handler(TimeSpan.FromSeconds(42));

                Assert.Same(pushed.Task, await Task.WhenAny(pushed.Task, Task.Delay(10000)));
                Assert.Equal(TimeSpan.FromSeconds(42), pushed.Task.Result);
            }
        }

        [Fact]
        public void TheDaldeNiaParamRouteAnswersWithTheUnitBuiltFromThePlateReaderAndTheHal()
        {
            var response = Get("param.cgi?req=CompanyName&req=ProductType&req=InputPins", "Authorization: Bearer " + MintToken(File.ReadAllText("jwtkey.txt")));

            Assert.Equal(200, response.Status);
            Assert.Contains("CompanyName=QualaZo", response.Body);
            Assert.Contains("ProductType=SharpEVO", response.Body);
            var inputPins = new SharpEvoEmulatedHalClient().GetAuxInputNames().Length;
            Assert.Contains("InputPins=" + inputPins, response.Body);
        }

        [Fact]
        public async Task TheLiveReadHubPushesEachBestReadAsJson()
        {
            using (var connection = new HubConnection($"http://127.0.0.1:{WebHostFixture.Port}/api/signalr", false))
            {
                var hub = connection.CreateHubProxy("LiveReadHub");
                var pushed = new TaskCompletionSource<string>();
                hub.On<string>("NewLiveRead", json => pushed.TrySetResult(json));
                await connection.Start();

                RaiseBestPlate(NewPlate("LIVE123"));

                Assert.Same(pushed.Task, await Task.WhenAny(pushed.Task, Task.Delay(10000)));
                Assert.Contains("\"PlateNumber\":\"LIVE123\"", pushed.Task.Result);
                Assert.Contains("\"State\":\"QUEBEC\"", pushed.Task.Result);
            }
        }

        [Fact]
        public async Task TheImageFeedStreamsEachBestReadOfASubscribedCameraWithItsJpegImage()
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
            {
                var baseUri = $"http://127.0.0.1:{WebHostFixture.Port}/api/portal/";
                var subscription = new StringContent("{\"Lpr Camera\":\"BestReads\"}", Encoding.UTF8, "application/json");
                var subscribed = await client.PostAsync(baseUri + "imagefeed?useLosslessCompression=false&filterAccordingToExposureInfoExtra=", subscription);
                Assert.Equal(HttpStatusCode.OK, subscribed.StatusCode);

                // The host sends the answer's headers with its first frame: best reads come until they arrive.
                var answer = client.GetAsync(baseUri + "imagefeed", HttpCompletionOption.ResponseHeadersRead);
                while (answer != await Task.WhenAny(answer, Task.Delay(500)))
                {
                    RaiseBestPlate(NewPlate("FEED123"));
                }
                var stream = await (await answer).Content.ReadAsStreamAsync();

                var received = new List<byte>();
                var buffer = new byte[8192];
                var read = Task.Run(() =>
                {
                    while (!Encoding.ASCII.GetString(received.ToArray()).Contains("FEED123") || IndexOfJpeg(received) < 0)
                    {
                        int count = stream.Read(buffer, 0, buffer.Length);
                        if (count == 0)
                        {
                            break;
                        }
                        received.AddRange(buffer.Take(count));
                    }
                });

                Assert.Same(read, await Task.WhenAny(read, Task.Delay(15000)));
                Assert.Contains("FEED123", Encoding.ASCII.GetString(received.ToArray()));
                Assert.True(IndexOfJpeg(received) >= 0);

                // An empty subscription stops the feed's refresh, which would go on calling the plate reader in the other tests.
                await client.PostAsync(baseUri + "imagefeed?useLosslessCompression=false&filterAccordingToExposureInfoExtra=", new StringContent("{}", Encoding.UTF8, "application/json"));
            }
        }

        private void RaiseBestPlate(ILicensePlate plate)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (!m_host.PlateReaderManager.Handlers.ContainsKey("AsyncBestPlateChanged") && DateTime.Now < deadline)
            {
                System.Threading.Thread.Sleep(50);
            }

            m_host.PlateReaderManager.Handlers["AsyncBestPlateChanged"].DynamicInvoke(plate);
        }

        private static ILicensePlate NewPlate(string read)
        {
            var plate = new LicensePlate("Lpr Camera", "Context Camera") { LprRead = read, TimeStamp = DateTime.Now };
            plate.CustomFieldsDictionary["State Name"] = new QualaZo.LPR.Interface.CustomField("Quebec");
            plate.LprImage = plate.LprSubImage = new RawImage(8, 4, ImageColorFormat.GreyScale, new byte[32], false, new ImageStamp(DateTime.Now));
            plate.ContextImage = new RawImage(8, 4, ImageColorFormat.GreyScale, new byte[32], false, new ImageStamp(DateTime.Now));
            return plate;
        }

        private static int IndexOfJpeg(List<byte> bytes)
        {
            for (int i = 0; i + 2 < bytes.Count; i++)
            {
                if (bytes[i] == 0xFF && bytes[i + 1] == 0xD8 && bytes[i + 2] == 0xFF)
                {
                    return i;
                }
            }
            return -1;
        }

        internal static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        private static string MintToken(string key)
        {
            var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256);
            var token = new JwtSecurityToken(claims: new[] { new System.Security.Claims.Claim("name", "tester") },
                                             expires: DateTime.UtcNow.AddMinutes(5), signingCredentials: credentials);
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        // Plain HTTP/1.1 over a socket bound to a chosen loopback address: from 127.0.0.2 the host sees
        // another machine's request (its own address is 127.0.0.1); from 127.0.0.1 it sees itself.
        private static Response Get(string path, string header = null, IPAddress from = null) => Send("GET", path, header, from);

        private static Response Send(string method, string path, string header = null, IPAddress from = null)
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Bind(new IPEndPoint(from ?? IPAddress.Parse("127.0.0.2"), 0));
                socket.Connect(IPAddress.Loopback, WebHostFixture.Port);
                using (var stream = new NetworkStream(socket))
                {
                    var request = $"{method} /api/{path} HTTP/1.1\r\nHost: 127.0.0.1:{WebHostFixture.Port}\r\n" + (header == null ? "" : header + "\r\n") + (method == "GET" ? "" : "Content-Length: 0\r\n") + "Connection: close\r\n\r\n";
                    var bytes = Encoding.ASCII.GetBytes(request);
                    stream.Write(bytes, 0, bytes.Length);
                    var text = new StreamReader(stream).ReadToEnd();
                    var parts = text.Split(new[] { "\r\n\r\n" }, 2, StringSplitOptions.None);
                    var lines = parts[0].Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var headers = lines.Skip(1).Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                        .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
                    return new Response { Status = int.Parse(lines[0].Split(' ')[1]), Headers = headers, Body = parts.Length > 1 ? parts[1] : "" };
                }
            }
        }

        private sealed class Envelope : IPlateEnvelope
        {
            public Envelope(Plate plate) { Plate = plate; }
            public Plate Plate { get; }
            public void StartUse() { }
            public void EndUse() { }
        }

        private sealed class Response
        {
            public int Status;
            public Dictionary<string, string> Headers;
            public string Body;
        }
    }
}
