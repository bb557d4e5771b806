using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Logger;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Logger.Tests
{
    [Collection("Logger service")]
    public class LogHubTests
    {
        private const string HubUrl = "http://localhost:18090/";
        private readonly ServiceFixture m_fixture;

        public LogHubTests(ServiceFixture fixture)
        {
            m_fixture = fixture;
            // The key file named by the JWTKeyPath setting (App.config).
            File.WriteAllText("jwtkey.txt", "a shared secret for the logger hub tests");
        }

        private static string MintToken(string key)
        {
            var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256);
            var token = new JwtSecurityToken(claims: new[] { new System.Security.Claims.Claim("name", "tester") },
                                             expires: DateTime.UtcNow.AddMinutes(5), signingCredentials: credentials);
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        private static HubConnection Connect(string token, out IHubProxy hub)
        {
            var query = new Dictionary<string, string>();
            if (token != null)
                query["access_token"] = token;
            var connection = new HubConnection(HubUrl, query);
            hub = connection.CreateHubProxy("LogHub");
            return connection;
        }

        [Fact]
        public async Task AnAuthenticatedClientQueriesAndReceivesNewEntries()
        {
            IHubProxy hub;
            using (var connection = Connect(MintToken(File.ReadAllText("jwtkey.txt")), out hub))
            {
                var pushed = new TaskCompletionSource<LogEntry>();
                hub.On<LogEntry>("addEntry", e => { if (e.Source == "HubSource") pushed.TrySetResult(e); });
                await connection.Start();

                // On a slow machine the first entry may reach the service before the hub connection has joined: send again.
                for (var attempt = 0; attempt < 5 && !pushed.Task.IsCompleted; attempt++)
                {
                    m_fixture.Client.LogEntry(new LogEntry(SeverityLevels.Warning, "HubSource", "pushed") { Synchronous = true });
                    await Task.WhenAny(pushed.Task, Task.Delay(5000));
                }
                Assert.True(pushed.Task.IsCompleted);
                Assert.Equal("pushed", pushed.Task.Result.Message);

                var entries = await hub.Invoke<Collection<LogEntry>>("GetLogEntries", new SearchCriteria { Severity = SeverityLevels.All, Source = "HubSource" });
                Assert.NotEmpty(entries);
                Assert.All(entries, e => Assert.Equal("pushed", e.Message));

                Assert.True(await hub.Invoke<bool>("DisableSource", "HubSource"));
                Assert.False(m_fixture.Client.IsSourceActive("HubSource"));
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("another key, not the one of the file")]
        public async Task AClientWithoutAValidTokenIsRefused(string key)
        {
            IHubProxy hub;
            using (var connection = Connect(key == null ? null : MintToken(key), out hub))
            {
                await Assert.ThrowsAnyAsync<Exception>(async () =>
                {
                    await connection.Start();
                    await hub.Invoke<Collection<Source>>("GetSources");
                });
            }
        }
    }
}
