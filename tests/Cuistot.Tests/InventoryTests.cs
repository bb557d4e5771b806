using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cuistot.Tests
{
    public class InventoryTests : IClassFixture<CuistotHost>
    {
        private readonly CuistotHost m_host;

        public InventoryTests(CuistotHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task RunPackage_IsInTheInventory_AndSatisfiesTheDependenciesOfLaterOnes()
        {
            var needsNewer = await m_host.CookAsync("needsnewer", "// nothing\n", dependencies: "{\"base\":\"2.0.0\"}");
            Assert.Equal(7 /* Failed: dependency not installed */, (int)needsNewer["status"]);

            Assert.Equal(6, (int)(await m_host.CookAsync("base", "// nothing\n"))["status"]);
            var inventory = JObject.Parse(await m_host.Client.GetStringAsync("api/v1/inventory"));
            Assert.Contains(inventory["packages"], p => (string)p["packageName"] == "base" && (string)p["packageVersion"] == "1.0.0");

            Assert.Equal(6, (int)(await m_host.CookAsync("needsbase", "// nothing\n", dependencies: "{\"base\":\"1.0\"}"))["status"]);
        }
    }
}
