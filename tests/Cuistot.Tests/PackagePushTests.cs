using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cuistot.Tests
{
    public class PackagePushTests : IClassFixture<CuistotHost>
    {
        private readonly CuistotHost m_host;

        public PackagePushTests(CuistotHost host)
        {
            m_host = host;
        }

        private async Task<JObject> SendAsync(HttpMethod method, string uri, JObject body)
        {
            var response = await m_host.Client.SendAsync(new HttpRequestMessage(method, uri)
            {
                Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json")
            });
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, text);
            return text.Length == 0 ? null : JObject.Parse(text);
        }

        private Task<JObject> PostChunkAsync(string transferId, byte[] data, int offset, int count)
        {
            return SendAsync(HttpMethod.Post, "api/v1/packages/chunk", new JObject
            {
                ["packageTransferId"] = transferId,
                ["data"] = Convert.ToBase64String(data, offset, count),
                ["offsetLow"] = offset,
                ["offsetHigh"] = 0
            });
        }

        [Fact]
        public async Task Package_IsPushedInChunks_AfterACanceledPush()
        {
            var later = DateTimeOffset.UtcNow.AddHours(1);
            var cookbook = await SendAsync(HttpMethod.Post, "api/v1/cookbooks", new JObject
            {
                ["description"] = "pushed",
                ["scheduledDownloadTimeUtc"] = later,
                ["scheduledExecutionTimeUtc"] = later.AddHours(1),
                ["packages"] = new JArray(new JObject { ["name"] = "pushed", ["version"] = "2.0.0" })
            });
            var packageId = (string)cookbook["packages"][0]["packageId"];
            var data = File.ReadAllBytes(m_host.CreateSignedPackage("pushed_2.0.0.gpack", "pushed", "2.0.0", "// nothing\n"));
            var push = new JObject { ["packageId"] = packageId, ["originalFileName"] = "pushed_2.0.0.gpack", ["sizeLow"] = data.Length, ["sizeHigh"] = 0 };

            var canceled = (string)(await SendAsync(HttpMethod.Post, "api/v1/packages", push))["packageTransferId"];
            await PostChunkAsync(canceled, data, 0, 100);
            Assert.Equal(HttpStatusCode.NoContent, (await m_host.Client.DeleteAsync($"api/v1/packages/{canceled}")).StatusCode);

            var transferId = (string)(await SendAsync(HttpMethod.Post, "api/v1/packages", push))["packageTransferId"];
            await PostChunkAsync(transferId, data, 0, 100);

            // The rest goes through the update hub, which reports the progress.
            var hub = new HubConnectionBuilder()
                .WithUrl(new Uri(m_host.Client.BaseAddress, "v1/updatehub"),
                    o => o.AccessTokenProvider = () => Task.FromResult(m_host.Client.DefaultRequestHeaders.Authorization.Parameter))
                .Build();
            var progressed = new TaskCompletionSource<bool>();
            hub.On<System.Text.Json.JsonElement>("packagePushProgressedUpdate", n => progressed.TrySetResult(true));
            await hub.StartAsync();
            await hub.InvokeAsync("PostChunk", new { packageTransferId = transferId, data = Convert.ToBase64String(data, 100, data.Length - 100), offsetLow = 100, offsetHigh = 0 });
            Assert.True(await Task.WhenAny(progressed.Task, Task.Delay(5000)) == progressed.Task, "no progress event on the hub");
            await hub.DisposeAsync();
            await SendAsync(HttpMethod.Put, "api/v1/packages/complete", new JObject { ["packageTransferId"] = transferId });

            var package = JObject.Parse(await m_host.Client.GetStringAsync($"api/v1/packages/{packageId}"));
            Assert.Equal(3 /* PackageStatus.AwaitingExecution: pushed, not yet run */, (int)package["status"]);
            Assert.Equal(transferId, (string)package["packageTransfer"]["packageTransferId"]);
            Assert.Equal(2 /* TransferStatus.Succeeded */, (int)package["packageTransfer"]["status"]);
        }
    }
}
