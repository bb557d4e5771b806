using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Diagnostics;
using Lantedor.Diagnostics.Logging.Core;
using Lantedor.Text;

namespace Lantedor.Diagnostics.Logging.Etw
{
    /// <summary>
    /// Sends the log entries received from an ILogWriter to the ETW subsystem.
    /// </summary>
    /// <remarks>
    /// Requires registering the ETW provider before being able to write to a trace session.
    /// </remarks>
    public sealed partial class LogEntryEventProvider : IDisposable
    {
        private const int DebugEventIndex = 0;
        private const int PerformanceEventIndex = 1;
        private const int InformationEventIndex = 2;
        private const int WarningEventIndex = 3;
        private const int ErrorEventIndex = 4;
        private const int FatalEventIndex = 5;

        private static readonly EtwEventDescriptor[] EventsDescriptors = new EtwEventDescriptor[]
        {
            new EtwEventDescriptor(1, 0, 17, 5, 0, 0, 0x8000000000000000), // (Debug)
            new EtwEventDescriptor(2, 0, 17, 5, 0, 0, 0x8000000000000000), // (Performance)
            new EtwEventDescriptor(3, 0, 17, 4, 0, 0, 0x8000000000000000), // (Information)
            new EtwEventDescriptor(4, 0, 17, 3, 0, 0, 0x8000000000000000), // (Warning)
            new EtwEventDescriptor(5, 0, 17, 2, 0, 0, 0x8000000000000000), // (Error)
            new EtwEventDescriptor(6, 0, 17, 1, 0, 0, 0x8000000000000000), // (Fatal)
        };

        // Used for the ETW event and may not be null or the Event Viewer will crash.
        private static string s_processName;

        private EtwProvider m_provider;

        /// <summary>
        /// Initializes the <see cref="LogEntryEventProvider" /> class.
        /// </summary>
        static LogEntryEventProvider()
        {
            try
            {
                s_processName = Process.GetCurrentProcess().ProcessName;
            }
            catch
            {
            }

            if (s_processName == null)
            {
                s_processName = "";
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogEntryEventProvider" /> class.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        public LogEntryEventProvider(string providerName)
        {
            m_provider = new EtwProvider(providerName);
        }

        /// <summary>
        /// Traces the specified log entry to the ETW subsystem
        /// </summary>
        public void Trace(LogEntry log)
        {
            if (!m_provider.IsEnabled)
                return;

            WriteEvent(
                GetEventIndex(log.LogSeverity),
                log.LogSeverity,
                log.Timestamp.ToFileTimeUtc(),
                log.LoggerName ?? "",
                log.LoggerFullName ?? "",
                GetFormattedString(log.Format, log.FormatArguments),
                GetFormattedString(log.DetailedFormat, log.DetailedFormatArguments),
                GetExceptionString(log.Exception),
                log.Context ?? "",
                log.ThreadId,
                log.ThreadName ?? "",
                log.AppDomainName ?? "",
                log.Payload == null ? "" : log.JsonPayload);
        }

        /// <summary>
        /// Gets the index of the event in the list of logging events.
        /// </summary>
        private static int GetEventIndex(LogSeverity severity)
        {
            switch (severity)
            {
                case LogSeverity.Debug:
                    return DebugEventIndex;

                case LogSeverity.Performance:
                    return PerformanceEventIndex;

                case LogSeverity.Information:
                    return InformationEventIndex;

                case LogSeverity.Warning:
                    return WarningEventIndex;

                case LogSeverity.Error:
                    return ErrorEventIndex;

                case LogSeverity.Fatal:
                    return FatalEventIndex;

                default:
                    throw new ArgumentOutOfRangeException("severity", "Invalid LogSeverity");
            }
        }
        
        /// <summary>
        /// Gets the exception string for a specified exception.
        /// </summary>
        private static string GetExceptionString(Exception ex)
        {
            if (ex == null)
                return string.Empty;

            return ex.ToString();
        }

        /// <summary>
        /// Gets the formatted string out of the given format and arguments.
        /// </summary>
        private static string GetFormattedString(string format, object[] args)
        {
            if (format == null)
                return "";

            int formatCharIndex = format.IndexOf('%');
            bool hasArguments = args != null && args.Length > 0;

            if (formatCharIndex == -1 && !hasArguments)
                return format;

            var builder = hasArguments ? 
                StringBuilderCache.AcquireForFormat(format.Length, args.Length) : 
                StringBuilderCache.Acquire(format.Length);

            if (hasArguments)
            {
                builder.AppendFormat(format, args);
            }
            else
            {
                builder.Append(format);
            }

            if (formatCharIndex >= 0)
                builder.Replace('%', '٪');

            return StringBuilderCache.GetStringAndRelease(builder);
        }

        private static int GetStringSize(string s)
        {
            return ((s.Length + 1) * 2);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            m_provider.Dispose();
        }

        /// <summary>
        /// The the content of the manifest for this provider.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        /// <returns>Returns manifest text from managed code. The result is UTF-8 encoded</returns>
        public static byte[] GetManifestContent(string providerName)
        {
            return GetManifestContent(providerName, Path.GetFullPath(GetManifestDllFileName(providerName)));
        }

        /// <summary>
        /// The the content of the manifest for this provider.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        /// <param name="manifestDllPath">The path for the manifest dll</param>
        /// <returns>Returns manifest text from managed code. The result is UTF-8 encoded</returns>
        public static byte[] GetManifestContent(string providerName, string manifestDllPath)
        {
            string manifestPrototype;
            var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Lantedor.Diagnostics.Logging.Etw.LogEntryManifest.man");
            if (resourceStream == null)
                throw new InvalidOperationException("Resource 'Lantedor.Diagnostics.Logging.Etw.LogEntryManifest.man' not found.");

            using (resourceStream)
            {
                using (var sr = new StreamReader(resourceStream))
                {
                    manifestPrototype = sr.ReadToEnd();
                }
            }

            manifestPrototype = manifestPrototype.Replace("{#ProviderName}", providerName);
            manifestPrototype = manifestPrototype.Replace("{#ProviderGuid}", EtwProvider.GenerateGuidFromName(providerName).ToString("B"));
            manifestPrototype = manifestPrototype.Replace("{#ProviderSymbol}", providerName.Replace("-", ""));
            manifestPrototype = manifestPrototype.Replace("{#ManifestDllPath}", manifestDllPath);

            return Encoding.UTF8.GetBytes(manifestPrototype);
        }

        public static string CreateManifestFile(string providerName)
        {
            Directory.CreateDirectory("EventLogManifests");
            string manifestPath = @"EventLogManifests\" + GetManifestFileName(providerName);

            var manifestContent = GetManifestContent(providerName, Path.GetFullPath(Path.ChangeExtension(manifestPath, "dll")));
            File.WriteAllBytes(manifestPath, manifestContent);

            string manifestDllPath = Path.GetFullPath(Path.ChangeExtension(manifestPath, "dll"));
            if (!File.Exists(manifestDllPath))
                EtwProvider.CreateManifestDll(manifestPath); // Create manifest dll if it doesn't exist yet.

            return manifestPath;
        }

        /// <summary>
        /// Determines whether the specified provider has an event log registered manifest.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        /// <returns><c>true</c> if manifest exists; otherwise, <c>false</c>.</returns>
        public static bool IsEventLogRegistered(string providerName)
        {
            return EtwProvider.IsEventLogRegistered(providerName + "/Logs");
        }

        /// <summary>
        /// Registers the event log.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        /// <param name="verbose">if set to <c>true</c> output extra information.</param>
        public static void RegisterEventLog(string providerName, bool verbose = false)
        {
            if (IsEventLogRegistered(providerName))
            {
                // Always unregister the log to update the manifest accordingly when RegisterEventLog is called
                UnregisterEventLog(providerName, verbose);
            }

            string manifestPath = CreateManifestFile(providerName);
            EtwProvider.RegisterEventLog(manifestPath, createManifestDll: false, verbose: verbose); // Manifest dll has already been created in CreateManifestFile()
        }

        /// <summary>
        /// Sets the maximum log size for the specified provider.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        /// <param name="sizeInMB">The size in megabytes.</param>
        public static void SetMaxSize(string providerName, int sizeInMB, bool verbose = false)
        {
            EtwProvider.SetMaxSize(providerName + "/Logs", sizeInMB, verbose);
        }

        /// <summary>
        /// Unregisters the event log.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        /// <param name="verbose">if set to <c>true</c> output extra information.</param>
        public static void UnregisterEventLog(string providerName, bool verbose = false)
        {
            string manifestPath = @"EventLogManifests\" + GetManifestFileName(providerName);

            // Make sure the manifest has been generated
            if (!File.Exists(manifestPath))
                CreateManifestFile(providerName);

            EtwProvider.UnregisterEventLog(manifestPath, verbose);
            File.Delete(manifestPath);
        }

        private static string GetManifestFileName(string providerName)
        {
            return string.Format("{0}.Manifest.man", providerName.Replace("-", "."));
        }

        private static string GetManifestDllFileName(string providerName)
        {
            return string.Format("{0}.Manifest.dll", providerName.Replace("-", "."));
        }
    }
}
