using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cuistot.Tests
{
    public class CookbookTests : IClassFixture<CuistotHost>
    {
        private readonly CuistotHost m_host;

        public CookbookTests(CuistotHost host)
        {
            m_host = host;
        }

        private async Task<JObject> PostCookbookAsync(string sourceUri, DateTimeOffset download, DateTimeOffset execution, string name = "demo")
        {
            var body = new JObject
            {
                ["description"] = "test cookbook",
                ["scheduledDownloadTimeUtc"] = download,
                ["scheduledExecutionTimeUtc"] = execution,
                ["packages"] = new JArray(new JObject { ["name"] = name, ["version"] = "1.0.0", ["sourceUri"] = sourceUri })
            };
            var response = await m_host.Client.PostAsync("api/v1/cookbooks", new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.Created, text);
            var cookbook = JObject.Parse(text);
            Assert.EndsWith("/api/v1/cookbooks/" + (string)cookbook["cookbookId"], response.Headers.Location?.ToString());
            return cookbook;
        }

        private async Task<JObject> GetCookbookAsync(string id)
        {
            return JObject.Parse(await m_host.Client.GetStringAsync($"api/v1/cookbooks/{id}"));
        }

        [Fact]
        public async Task Cookbook_DueNow_IsPulledFromItsFileSource_ThenRun()
        {
            var target = Path.Combine(m_host.Root, "written-by-recipe.txt");
            var recipe = "// writes one file\nvar $target = \"" + target + "\"\nWriteFile \"Write the target\" Path: $target Content: \"cooked\"\n";
            var package = m_host.CreateSignedPackage("demo_1.0.0.gpack", "demo", "1.0.0", recipe);

            var cookbook = await PostCookbookAsync(new Uri(package).AbsoluteUri, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddSeconds(1));
            var id = (string)cookbook["cookbookId"];

            JObject current = null;
            for (var i = 0; i < 240 && !File.Exists(target); i++)
            {
                await Task.Delay(500);
            }

            current = await GetCookbookAsync(id);
            Assert.True(File.Exists(target), current.ToString());
            Assert.Equal("cooked", File.ReadAllText(target));
        }

        [Fact]
        public async Task Cookbook_WaitingForItsExecution_LetsACookbookDueEarlierRunFirst()
        {
            var first = Path.Combine(m_host.Root, "run-first.txt");
            var later = Path.Combine(m_host.Root, "run-later.txt");
            var now = DateTimeOffset.UtcNow;
            var execution = now.AddSeconds(10);
            var laterPackage = m_host.CreateSignedPackage("later_1.0.0.gpack", "later", "1.0.0", $"WriteFile \"w\" Path: \"{later}\" Content: \"x\"\n");
            var firstPackage = m_host.CreateSignedPackage("first_1.0.0.gpack", "first", "1.0.0", $"WriteFile \"w\" Path: \"{first}\" Content: \"x\"\n");
            await PostCookbookAsync(new Uri(laterPackage).AbsoluteUri, now, execution, "later");
            await PostCookbookAsync(new Uri(firstPackage).AbsoluteUri, now.AddSeconds(3), now.AddSeconds(4), "first");

            for (var i = 0; i < 120 && !(File.Exists(first) && File.Exists(later)); i++)
            {
                await Task.Delay(500);
            }

            Assert.True(File.Exists(first), "the cookbook due first did not run");
            Assert.True(File.Exists(later) && File.GetLastWriteTimeUtc(later) >= execution.UtcDateTime.AddSeconds(-1), "the other one ran before its time");
        }

        [Fact]
        public async Task Cookbook_IsListedRescheduledAndCanceled_ThroughTheApi()
        {
            var download = DateTimeOffset.UtcNow.AddHours(1);
            var cookbook = await PostCookbookAsync("file:///nowhere/later.gpack", download, download.AddHours(1));
            var id = (string)cookbook["cookbookId"];

            Assert.Contains(id, await m_host.Client.GetStringAsync("api/v1/cookbooks"));

            var later = download.AddHours(5);
            var patch = new JArray(new JObject { ["op"] = "replace", ["path"] = "/scheduledExecutionTimeUtc", ["value"] = later });
            var patched = await m_host.Client.PatchAsync($"api/v1/cookbooks/{id}", new StringContent(patch.ToString(), Encoding.UTF8, "application/json-patch+json"));
            Assert.True(patched.StatusCode == HttpStatusCode.NoContent, await patched.Content.ReadAsStringAsync());
            Assert.Equal(later, (DateTimeOffset)(await GetCookbookAsync(id))["scheduledExecutionTimeUtc"]);

            // An execution before the download is refused.
            patch[0]["value"] = download.AddMinutes(-1);
            var refused = await m_host.Client.PatchAsync($"api/v1/cookbooks/{id}", new StringContent(patch.ToString(), Encoding.UTF8, "application/json-patch+json"));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("CookbookExecutionCannotBeRescheduled", (string)JObject.Parse(await refused.Content.ReadAsStringAsync())["Type"]);
            Assert.Equal(HttpStatusCode.NotFound, (await m_host.Client.GetAsync("api/v1/cookbooks/not-a-cookbook-id")).StatusCode);

            var deleted = await m_host.Client.DeleteAsync($"api/v1/cookbooks/{id}");
            Assert.True(deleted.StatusCode == HttpStatusCode.NoContent, await deleted.Content.ReadAsStringAsync());
            Assert.Equal(5 /* PackageStatus.Skipped */, (int)(await GetCookbookAsync(id))["packages"][0]["status"]);
        }
    }
}
