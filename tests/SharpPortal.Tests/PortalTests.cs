using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace SharpPortal.Tests
{
    public class PortalTests
    {
        [Fact]
        public void DebugStartServesTheContentRoot()
        {
            var root = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(root, "index.html"), "<html>portal</html>");
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "SharpPortal.dll")}\" --debug") { WorkingDirectory = root, RedirectStandardOutput = true };
            using (var portal = Process.Start(start))
            using (var client = new HttpClient())
            {
                try
                {
                    string page = null;
                    for (int i = 0; i < 60 && page == null; i++)
                    {
                        try { page = client.GetStringAsync("http://127.0.0.1/").Result; }
                        catch (AggregateException) { Thread.Sleep(500); }
                    }
                    Assert.Equal("<html>portal</html>", page);
                }
                finally
                {
                    portal.Kill();
                }
            }
        }
    }
}
