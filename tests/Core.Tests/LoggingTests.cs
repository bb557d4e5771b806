using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lantedor.Configuration;
using Lantedor.Configuration.Core;
using Lantedor.Diagnostics;
using Lantedor.Diagnostics.Logging;
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.Diagnostics.Logging.Targets;
using Lantedor.Diagnostics.Logging.Targets.Core;
using Xunit;

namespace Core.Tests.Subscribed
{
    public class Parent { }
    public class Child { }
}

namespace Core.Tests.Debugged
{
    public class Gate
    {
        [DebugMethod(IsSecured = true)]
        private static string Open() { return "opened"; }

        [DebugMethod(IsSecured = true)]
        private static string Open(int lane) { return "opened"; }
    }
}

namespace Core.Tests
{
    [ConfigurationClass(DefaultName = "camera")]
    public class CameraSection
    {
        [ConfigurationProperty(IsRequired = true)]
        public string Name { get; set; }

        [ConfigurationProperty(DefaultValue = 25)]
        public int FrameRate { get; set; }

        [ConfigurationProperty]
        public LogSeverity Severity { get; set; }

        [ConfigurationCollection, ConfigurationCollectionItem(Name = "port")]
        public List<PortItem> Ports { get; set; }
    }

    [ConfigurationClass]
    public class PortItem
    {
        [ConfigurationProperty]
        public int Number { get; set; }
    }

    public class TlsPortItem : PortItem { }

    public class Formatted { }

    public class LoggingTests
    {
        [Fact]
        public void TraceReachesTheFileTargetOfLogTargetsGconfig()
        {
            var logger = GlobalLogManager.GetClassLogger(typeof(LoggingTests));
            var message = "core test " + Guid.NewGuid();

            logger.Warning?.Trace("{0}", message);

            var target = LogTargetLoader.Instance.LogTargets.OfType<LogFileTarget>().Single();
            var written = Directory.GetFiles(target.LogFolder, "Lantedor_*")
                .Any(file => ReadShared(file).Contains(message));
            Assert.True(written);
        }

        [Fact]
        public void ListenerGetsLoggersCreatedLaterAndHonoursSeverityAndUnsubscription()
        {
            var received = new List<LogEntry>();
            using (var listener = new LogListener())
            {
                listener.LogReceived += (sender, e) => received.Add(e.LogEntry);
                listener.SubscribeLogger(LogSeverity.All, "Core.Tests.Subscribed");

                var parent = GlobalLogManager.GetClassLogger(typeof(Subscribed.Parent));
                var child = GlobalLogManager.GetClassLogger(typeof(Subscribed.Child));
                listener.UnsubscribeLogger(LogSeverity.All, typeof(Subscribed.Child).FullName);

                parent.TraceDebug("debug is not in All");
                parent.Info?.Trace("to {0}", "parent");
                child.TraceError("child was unsubscribed");

                var entry = Assert.Single(received);
                Assert.Equal("to parent", entry.Message);
                Assert.Equal(LogSeverity.Information, entry.LogSeverity);
                Assert.Equal(typeof(Subscribed.Parent).FullName, entry.LoggerFullName);
            }
        }

        [Fact]
        public void SectionIsReadThroughGlobalConfigurationManager()
        {
            var settings = GlobalConfigurationManager.GetConfigurationSection<EventLogSettings>("GeneralSettings");

            Assert.Equal(20480, settings.MaximumSize);
        }

        [Fact]
        public void SectionWrittenToGconfigIsReadBackWithDefaultsAndRequiredChecks()
        {
            var folder = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                using (var manager = new ConfigurationManager(folder))
                {
                    manager.SetConfigurationSection("Cameras", new CameraSection { Name = "front", FrameRate = 25, Severity = LogSeverity.Warning | LogSeverity.Error, Ports = new List<PortItem> { new PortItem { Number = 8554 } } });
                }

                var xml = File.ReadAllText(Path.Combine(folder, "Cameras.gconfig"));
                Assert.Contains("<port number=\"8554\"", xml);
                Assert.DoesNotContain("frameRate", xml);

                using (var manager = new ConfigurationManager(folder))
                {
                    var section = manager.GetConfigurationSection<CameraSection>("Cameras");
                    Assert.Equal("front", section.Name);
                    Assert.Equal(25, section.FrameRate);
                    Assert.Equal(LogSeverity.Warning | LogSeverity.Error, section.Severity);
                    Assert.Equal(8554, section.Ports.Single().Number);

                    Assert.Throws<ArgumentException>(() => manager.GetConfigurationSection<CameraSection>("Missing"));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CollectionUpdateReplacesItemsWrittenInOtherCaseAndWritesDerivedItems()
        {
            var folder = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllText(Path.Combine(folder, "Cameras.gconfig"), "<configuration><camera name=\"front\"><ports><Port number=\"80\" /></ports></camera></configuration>");
                using (var manager = new ConfigurationManager(folder))
                {
                    manager.SetConfigurationSection("Cameras", new CameraSection { Name = "front", Ports = new List<PortItem> { new PortItem { Number = 8554 }, new TlsPortItem { Number = 443 } } });
                }

                using (var manager = new ConfigurationManager(folder))
                {
                    var ports = manager.GetConfigurationSection<CameraSection>("Cameras").Ports;
                    Assert.Equal(new[] { 8554, 443 }, ports.Select(port => port.Number));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MessageWithBadFormatAndNullArgumentFallsBackToTheArguments()
        {
            var received = new List<LogEntry>();
            using (var listener = new LogListener())
            {
                listener.LogReceived += (sender, e) => received.Add(e.LogEntry);
                listener.SubscribeLogger(LogSeverity.All, typeof(Formatted).FullName);

                GlobalLogManager.GetClassLogger(typeof(Formatted)).Info?.Trace("plate {0} at {1", null, "gate");

                Assert.Equal("plate {0} at {1 { gate}", Assert.Single(received).Message);
            }
        }

        [Fact]
        public void SecuredDebugMethodIsInvokedOnceThroughAWildcardName()
        {
            GlobalLogManager.GetClassLogger(typeof(Debugged.Gate));
            using (var listener = new LogListener())
            {
                Assert.Equal("opened", listener.InvokeDebugMethod("Core.Tests.Debugged.G*", "Open", true));
            }
        }

        [Fact]
        public void PayloadAfterAFailedPayloadIsSerialized()
        {
            Assert.Contains("PayloadError", PayloadJsonSerializer.Serialize(new ThrowingPayload()));

            Assert.Equal("{\"Plate\":\"ABC123\"}", PayloadJsonSerializer.Serialize(new { Plate = "ABC123" }));
        }

        private class ThrowingPayload
        {
            public string Plate { get { throw new InvalidOperationException("no plate"); } }
        }

        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
