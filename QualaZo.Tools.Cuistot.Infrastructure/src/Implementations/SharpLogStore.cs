/*
 * Forwards log events over UDP, one datagram each, to a listener on the local loopback address.
 * Critical, error, information and warning events are reduced to 'source -- message [thread]' and
 * passed to LogToUdp with a severity level. Critical events are sent at Error severity. Trace and
 * performance events produce no output. LogToUdp wraps the line and any exception in a LogEntry,
 * serializes it and sends it on the injected UdpClient. It swallows every exception, so a logging
 * failure never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using QualaZo.Tools.Cuistot.Common.Logging;

using static System.Globalization.CultureInfo;

namespace QualaZo.Tools.Cuistot.Infrastructure.Implementations
{
	public class SharpLogStore : ILogStore
	{
		/// <summary>
		/// The client is injected; this class neither binds nor disposes it.
		/// </summary>
		private readonly UdpClient m_udpClient;

		public SharpLogStore(UdpClient udpClient)
		{
			m_udpClient = udpClient;
		}

		public void CriticalProduced(
			DateTimeOffset timeOfEvent,
			string method,
			int line,
			string sourceFile,
			string source,
			string criticalMessage,
			IDictionary<string, string> additionalInfo,
			Exception exception)
		{
			var sb = new StringBuilder();
			// AppendLine adds a trailing newline, which becomes part of the sent message.
			sb.AppendLine(FormatLine(source, criticalMessage));

			// No separate critical level is passed, so critical and error events arrive with the
			// same severity.
			LogToUdp(sb.ToString(), exception, SeverityLevels.Error);
		}

		public void ErrorProduced(
			DateTimeOffset timeOfEvent,
			string method,
			int line,
			string sourceFile,
			string source,
			string errorMessage,
			IDictionary<string, string> additionalInfo,
			Exception exception)
		{
			var sb = new StringBuilder();
			sb.AppendLine(FormatLine(source, errorMessage));

			LogToUdp(sb.ToString(), exception, SeverityLevels.Error);
		}

		public void InformationProduced(
			DateTimeOffset timeOfEvent,
			string method,
			int line,
			string sourceFile,
			string source,
			string informativeMessage,
			IDictionary<string, string> additionalInfo)
		{
			var sb = new StringBuilder();
			sb.AppendLine(FormatLine(source, informativeMessage));

			// Information and warning events are sent without exception details.
			LogToUdp(sb.ToString(), null, SeverityLevels.Information);
		}

		public void PerformanceProduced(
			DateTimeOffset timeOfEvent,
			string method,
			int line,
			string sourceFile,
			string source,
			string performanceMessage,
			IDictionary<string, string> additionalInfo,
			DateTimeOffset startedAt,
			double elapsedTime)
		{
		}

		public void TraceProduced(
			DateTimeOffset timeOfEvent,
			string method,
			int line,
			string sourceFile,
			string source,
			string traceMessage,
			IDictionary<string, string> additionalInfo)
		{
		}

		public void WarningProduced(
			DateTimeOffset timeOfEvent,
			string method,
			int line,
			string sourceFile,
			string source,
			string warningMessage,
			IDictionary<string, string> additionalInfo)
		{
			var sb = new StringBuilder();
			sb.AppendLine(FormatLine(source, warningMessage));

			LogToUdp(sb.ToString(), null, SeverityLevels.Warning);
		}

		private string FormatLine(string source, string msg)
		{
			return $"{source} -- {msg} [{ThreadName()}]";
		}

		private void LogToUdp(string message, Exception exception, SeverityLevels severity)
		{
			try
			{
				LogEntry logEntry = new LogEntry
				{
					Message = message,
					Severity = severity,
					Source = "Cuistot",
					ExceptionText = exception != null ? exception.ToString() : null,
					Exception = exception
				};
				var logEntryContent = logEntry.Serialize();

				// The endpoint is the loopback address on a fixed constant port, so only a
				// listener on this machine can receive the entry. The whole serialized byte array
				// goes out as one datagram.
				m_udpClient.Send(logEntryContent, logEntryContent.Length, new IPEndPoint(IPAddress.Loopback, Constants.UdpLoggerListeningPort));
			}
			catch
			{
				// We do not care if SharpLog is down, or not installed.
			}
		}

		private static string ThreadName()
		{
			Thread thread = Thread.CurrentThread;

			if (!string.IsNullOrEmpty(thread.Name))
			{
				return thread.Name;
			}

			// Unlike the file stores, this store does not zero-pad unnamed thread ids: id 7 stays
			// '7'.
			return thread.ManagedThreadId.ToString(InvariantCulture);
		}
	}
}
