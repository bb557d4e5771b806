using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xunit;

namespace Cuistot.Tests
{
    public class HostTests : IClassFixture<CuistotHost>
    {
        private readonly CuistotHost m_host;

        public HostTests(CuistotHost host)
        {
            m_host = host;
        }

        [Fact]
        public async Task Host_AnswersOnItsApi_WithTheMigratedDatabase()
        {
            var response = await m_host.Client.GetAsync("api/v1/cookbooks");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("\"cookbooks\"", (await response.Content.ReadAsStringAsync()).ToLowerInvariant());
        }

        [Fact]
        public async Task Host_StartingOnALockedDatabase_KeepsItsData()
        {
            var first = new CuistotHost();
            await first.CookAsync("kept", "// nothing to do\n");
            first.Dispose();

            using (var locker = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={System.IO.Path.Combine(first.Root, "cuistot.db")};Pooling=False"))
            {
                locker.Open();
                using (var command = locker.CreateCommand())
                {
                    command.CommandText = "BEGIN EXCLUSIVE";
                    command.ExecuteNonQuery();
                }

                Assert.ThrowsAny<System.Exception>(() => new CuistotHost(first));
            }

            using var second = new CuistotHost(first);
            Assert.Contains("cookbook of kept", await second.Client.GetStringAsync("api/v1/cookbooks"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("another key, not the one the program reads from JWTKeyPath")]
        public async Task Api_RefusesRequestsWithoutAValidToken(string key)
        {
            using (var client = new HttpClient { BaseAddress = m_host.Client.BaseAddress })
            {
                client.DefaultRequestHeaders.Authorization = key == null ? null : new AuthenticationHeaderValue("Bearer", CuistotHost.CreateToken(key));

                var response = await client.GetAsync("api/v1/inventory");

                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            }
        }
    }
}
