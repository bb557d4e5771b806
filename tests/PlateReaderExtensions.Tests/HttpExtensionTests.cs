using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Newtonsoft.Json.Linq;
using PlateReaderTesting;
using Xunit;

namespace PlateReaderExtensions.Tests
{
    /// <summary>
    /// One start of the program with the HTTP extension chosen in User.config (its GUID and settings), posting to a
    /// listener on loopback that keeps each body it receives.
    /// </summary>
    public sealed class HttpRun : PlateReaderProgram
    {
        private readonly HttpListener m_listener = new HttpListener();

        public HttpRun()
        {
            var prefix = $"http://127.0.0.1:{FreePort()}/reads/";
            m_listener.Prefixes.Add(prefix);
            m_listener.Start();
            new Thread(Receive) { IsBackground = true }.Start();
            Start(18580, 18943, configuration =>
            {
                configuration.CurrentExtension = SharpExtensions.HttpExtension.Guid;
                configuration.Extension[SharpExtensions.HttpExtension.Guid] =
                    $"<Settings><Format>JSON</Format><Server>{prefix}</Server><UploadLprImages>true</UploadLprImages>" +
                    "<UploadContextImages>true</UploadContextImages><UseStoreAndForward>false</UseStoreAndForward></Settings>";
            });
        }

        public ConcurrentQueue<string> Posts { get; } = new ConcurrentQueue<string>();

        public override void Dispose()
        {
            base.Dispose();
            m_listener.Close();
        }

        private void Receive()
        {
            try
            {
                while (true)
                {
                    var context = m_listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        Posts.Enqueue(context.Request.HttpMethod + " " + reader.ReadToEnd());
                    }
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }
    }

    public class HttpExtensionTests : IClassFixture<HttpRun>
    {
        private readonly HttpRun m_run;

        public HttpExtensionTests(HttpRun run)
        {
            m_run = run;
        }

        /// <summary>Each read of the program is posted (JSON, with its images) to the configured endpoint.</summary>
        [Fact]
        public void TheProgramsReadsArePostedToTheEndpoint()
        {
            Assert.True(PlateReaderProgram.WaitUntil(() => m_run.Posts.Any()), "no read posted; the program said: " + m_run.Log);
            var post = m_run.Posts.First();
            Assert.StartsWith("POST ", post);
            var read = JObject.Parse(post.Substring(5));
            Assert.Contains((string)read["PlateRead"], new[] { "ABC123", "XYZ789" });
            Assert.Equal("Lpr Camera", (string)read["LprCameraName"]);
            Assert.NotNull((string)read["PlateImage"]);
            Assert.NotNull((string)read["ContextImage"]);
        }
    }
}
