using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Logger.Internals;
using Xunit;

namespace Logger.Tests
{
    [Collection("Logger service")]
    public class ServiceTests
    {
        private readonly ServiceFixture m_fixture;

        public ServiceTests(ServiceFixture fixture)
        {
            m_fixture = fixture;
        }

        private Collection<LogEntry> Select(string source)
        {
            return m_fixture.Client.SelectAsync(new SearchCriteria { Severity = SeverityLevels.All, Source = source }).Result;
        }

        private Collection<LogEntry> WaitFor(string source, int count)
        {
            var entries = Select(source);
            for (int i = 0; i < 50 && (entries == null || entries.Count < count); i++)
            {
                Thread.Sleep(100);
                entries = Select(source);
            }
            return entries;
        }

        [Fact]
        public void UdpJsonAndLegacyXmlEntriesAreWrittenToTheLogFile()
        {
            using (var udp = new UdpClient())
            {
                var endPoint = new IPEndPoint(IPAddress.Loopback, Constants.UdpLoggerListeningPort);
                var json = new LogEntry(SeverityLevels.Information, "UdpSource", "json entry").Serialize();
                udp.Send(json, json.Length, endPoint);
                var xml = Encoding.UTF8.GetBytes("<LogEntry><Message>xml entry</Message><Severity>Warning</Severity><Source>UdpSource</Source></LogEntry>");
                udp.Send(xml, xml.Length, endPoint);
            }

            Assert.Equal(2, WaitFor("UdpSource", 2).Count);

            long offset = 0;
            var file = Directory.GetFiles(m_fixture.LogDir, "*.lf").Single();
            var written = Persistence.ReadEntries(file, ref offset).Where(e => e.Source == "UdpSource").ToList();
            Assert.Contains(written, e => e.Message == "json entry" && e.Severity == SeverityLevels.Information);
            Assert.Contains(written, e => e.Message == "xml entry" && e.Severity == SeverityLevels.Warning);
        }

        [Fact]
        public void WcfSelectsBySourceAndADisabledSourceKeepsOnlyWarningsAndErrors()
        {
            var client = m_fixture.Client;
            client.LogEntry(new LogEntry(SeverityLevels.Information, "WcfSource", "first") { Synchronous = true });
            Assert.Equal("first", Select("WcfSource").Single().Message);
            Assert.True(client.IsSourceActive("WcfSource"));

            client.UpdateSource("WcfSource", TimeSpan.Zero);
            Assert.False(client.IsSourceActive("WcfSource"));
            client.LogEntry(new LogEntry(SeverityLevels.Information, "WcfSource", "dropped") { Synchronous = true });
            client.LogEntry(new LogEntry(SeverityLevels.Warning, "WcfSource", "kept") { Synchronous = true });

            Assert.Equal(new[] { "first", "kept" }, Select("WcfSource").Select(e => e.Message).OrderBy(m => m));
            Assert.Contains(client.Sources, s => s.Name == "WcfSource");
        }

        [Fact]
        public void SelectionTakesSeverityAsAMaskAndFindsTheMessageInTheExceptionText()
        {
            var client = m_fixture.Client;
            client.LogEntry(new LogEntry(SeverityLevels.Error, "MatchSource", "read failed") { Exception = new TimeoutException("Timeout while reading"), Synchronous = true });
            client.LogEntry(new LogEntry(SeverityLevels.Warning, "MatchSource", "timeout warning") { Synchronous = true });

            var found = client.SelectAsync(new SearchCriteria { Severity = SeverityLevels.Error, Source = "matchsource", Message = "TIMEOUT" }).Result;

            Assert.Equal("read failed", found.Single().Message);
        }

        [Theory]
        [InlineData("UDP")]
        [InlineData("TCP")]
        public void EntriesAreForwardedToTheConfiguredSyslogServer(string protocol)
        {
            var client = m_fixture.Client;
            string received;
            if (protocol == "UDP")
            {
                using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    listener.Client.ReceiveTimeout = 5000;
                    var port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                    Assert.True(client.ConfigureLogger(new SyslogConfiguration { IsEnabled = true, NetworkProtocol = "udp", Server = "127.0.0.1:" + port }));
                    client.LogEntry(new LogEntry(SeverityLevels.Error, "SyslogSource", "to syslog\nover udp") { Synchronous = true });
                    IPEndPoint from = null;
                    do
                    {
                        // Entries of other sources may be forwarded too: wait for this test's one.
                        received = Encoding.UTF8.GetString(listener.Receive(ref from));
                    } while (!received.Contains("SyslogSource"));
                }
            }
            else
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                try
                {
                    var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    Assert.True(client.ConfigureLogger(new SyslogConfiguration { IsEnabled = true, NetworkProtocol = "tcp", Server = "127.0.0.1:" + port }));
                    client.LogEntry(new LogEntry(SeverityLevels.Error, "SyslogSource", "to syslog\nover tcp") { Synchronous = true });
                    using (var connection = listener.AcceptTcpClient())
                    using (var reader = new StreamReader(connection.GetStream()))
                    {
                        connection.ReceiveTimeout = 5000;
                        do
                        {
                            received = reader.ReadLine();
                        } while (!received.Contains("SyslogSource"));
                    }
                }
                finally
                {
                    listener.Stop();
                }
            }
            client.ConfigureLogger(new SyslogConfiguration { IsEnabled = false });

            // Facility user (1) * 8 + severity error (3); RFC 5424 version 1; line breaks flattened.
            Assert.StartsWith("<11>1 ", received);
            Assert.EndsWith(" SyslogSource - - - to syslog over " + protocol.ToLower(), received);
        }

        [Fact]
        public void ExportWritesTheSelectedEntriesToLogsXml()
        {
            var client = m_fixture.Client;
            client.LogEntry(new LogEntry(SeverityLevels.Error, "ExportSource", "exported") { Synchronous = true });

            var path = client.ExportToFile(new SearchCriteria { Severity = SeverityLevels.All, Source = "ExportSource" });

            Assert.Equal("Logs.xml", Path.GetFileName(path));
            var xml = File.ReadAllText(path);
            Assert.Contains("<LogEntries>", xml);
            Assert.Contains("<Message>exported</Message>", xml);
        }

        private static string NewLogDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "LoggerTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void UpdatingSourcesKeepsTheEntriesAndAsManySourcesAsTheHeaderHolds()
        {
            using (var persistence = new Persistence(NewLogDir()))
            {
                persistence.Insert(new LogEntry(SeverityLevels.Information, "Reader", "kept"));

                persistence.UpdateSources(Enumerable.Range(0, 256).Select(i => new Source { Name = "Source" + i }));
                Assert.Equal(255, persistence.GetSources().Count());

                // Long names fill the header zone that precedes the entries.
                persistence.UpdateSources(Enumerable.Range(0, 255).Select(i => new Source { Name = i + new string('x', 124) }));
                Assert.Equal("kept", persistence.Select(new SearchCriteria { Severity = SeverityLevels.All }).Single().Message);
            }
        }

        [Fact]
        public void AnEntryCorruptInsideItsFrameIsCutOutWhenTheLogIsOpenedAgain()
        {
            var dir = NewLogDir();
            using (var persistence = new Persistence(dir))
            {
                persistence.Insert(new LogEntry(SeverityLevels.Information, "Reader", "first"));
                persistence.Insert(new LogEntry(SeverityLevels.Information, "Reader", "second"));
            }
            using (var file = File.OpenWrite(Directory.GetFiles(dir, "*.lf").Single()))
            {
                // The first entry's source length, after its length, delimiter, ticks, severity and type.
                file.Seek(32774 + 4 + 4 + 8 + 1 + 4, SeekOrigin.Begin);
                file.WriteByte(0x7F);
            }

            var opening = Task.Run(() => new Persistence(dir));
            Assert.True(opening.Wait(TimeSpan.FromSeconds(30)));
            using (var persistence = opening.Result)
            {
                var messages = persistence.Select(new SearchCriteria { Severity = SeverityLevels.All }).Select(e => e.Message).ToList();
                Assert.Contains("second", messages);
                Assert.DoesNotContain("first", messages);
            }
        }
    }
}
