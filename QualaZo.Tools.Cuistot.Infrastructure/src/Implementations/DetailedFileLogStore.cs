/*
 * Writes each log event as a multi-line text block to a file and rotates that file by size. Every
 * public event method formats its arguments through CreateString, tagged with a level word, and
 * hands the text to AppendAllText. Under a lock shared by all instances, AppendAllText checks the
 * running size, calls BackupFile when the limit is passed, then appends. Two files exist at most:
 * the live '.log' and one '.1.log' backup, which each rotation replaces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using QualaZo.Tools.Cuistot.Common.Logging;

namespace QualaZo.Tools.Cuistot.Infrastructure.Implementations
{
	public class DetailedFileLogStore : ILogStore
	{
		/// <summary>
		/// Closes every entry, so consecutive multi-line blocks can be told apart in the file.
		/// </summary>
		private static readonly string EntryEndLine = "-----------------";
		/// <summary>
		/// Because it is static, every instance of this class in the process writes under the same
		/// lock, whatever path it logs to.
		/// </summary>
		private static readonly object FileLock = new object();
		private static readonly long MaxSize = 80 * 1024 * 1024; // 80 Mo

		private readonly string m_logPath;
		private readonly string m_logPath1;

		/// <summary>
		/// Running size of the live file. It is seeded from the file's length at construction,
		/// grows by each appended string's Length, and resets to zero on rotation.
		/// </summary>
		private long m_currentSize;

		public DetailedFileLogStore(string logPath)
		{
			// logPath is a base name without extension. For example, 'app' gives the live file
			// 'app.log' and the backup 'app.1.log'.
			m_logPath = logPath + ".log";
			m_logPath1 = logPath + ".1.log";
			m_currentSize = File.Exists(m_logPath) ? new FileInfo(m_logPath).Length : 0;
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
			AppendAllText(CreateString(timeOfEvent, method, line, sourceFile, source, criticalMessage, additionalInfo, "CRITICAL", exception));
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
			AppendAllText(CreateString(timeOfEvent, method, line, sourceFile, source, errorMessage, additionalInfo, "ERROR", exception));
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
			AppendAllText(CreateString(timeOfEvent, method, line, sourceFile, source, informativeMessage, additionalInfo, "INFO"));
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
			double totalMilliseconds)
		{
			// The named arguments skip the exception parameter, leaving it null, so performance
			// entries never get an Exception section.
			AppendAllText(
				CreateString(
					timeOfEvent,
					method,
					line,
					sourceFile,
					source,
					performanceMessage,
					additionalInfo,
					"PERFORMANCE",
					startedAt: startedAt,
					totalMilliseconds: totalMilliseconds));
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
			AppendAllText(CreateString(timeOfEvent, method, line, sourceFile, source, traceMessage, additionalInfo, "TRACE"));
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
			AppendAllText(CreateString(timeOfEvent, method, line, sourceFile, source, warningMessage, additionalInfo, "WARNING"));
		}

		private static string ThreadName()
		{
			Thread thread = Thread.CurrentThread;

			if (!string.IsNullOrEmpty(thread.Name))
			{
				return thread.Name;
			}

			// Unnamed threads show their managed id padded to at least two digits: id 7 gives
			// '07', and id 123 stays '123'.
			return thread.ManagedThreadId.ToString("D2", CultureInfo.InvariantCulture);
		}

		private void AppendAllText(string contents)
		{
			lock (FileLock)
			{
				// The check runs before the write, so the file can pass MaxSize by one entry. An
				// oversized file is rotated only when the next entry arrives.
				if (m_currentSize > MaxSize)
				{
					BackupFile();
				}

				File.AppendAllText(m_logPath, contents);
				m_currentSize += contents.Length;
			}
		}

		private string CreateString(
			DateTimeOffset timeOfEvent,
			string method,
			int line,
			string sourceFile,
			string source,
			string message,
			IDictionary<string, string> additionalInfo,
			string messageType,
			Exception exception = null,
			DateTimeOffset? startedAt = null,
			double? totalMilliseconds = null)
		{
			var sb = new StringBuilder();

			// The timestamp is printed in the event's own offset, as given, with milliseconds.
			sb.Append($"{timeOfEvent:yyyy-MM-dd HH:mm:ss.fff}");
			// Only performance entries append a start time and a duration, e.g. a duration of
			// 12.3456 becomes '12.35 ms'. Other levels leave both values null, so nothing follows
			// the message.
			sb.AppendLine($" {messageType} {message}" + (startedAt.HasValue ? $" started at {startedAt:yyyy-MM-dd HH:mm:ss.fff}" : "") + (totalMilliseconds.HasValue ? $" for a duration of {totalMilliseconds:F2} ms" : ""));
			sb.AppendLine($"\tThread: [{ThreadName()}]");
			sb.AppendLine($"\tSource: '{source}'");

			if (exception != null)
			{
				sb.AppendLine("\tException:");
				sb.AppendLine($"\t {exception}");
			}

			// additionalInfo must not be null, because Any() is called on it. Each key is
			// left-aligned in a 30-character column before '='.
			if (additionalInfo.Any())
			{
				sb.AppendLine("\tAdditional Info:");
				foreach (var keyValue in additionalInfo)
				{
					sb.AppendLine($"\t {keyValue.Key,-30} = {keyValue.Value}");
				}
			}

			// The call site comes last, just before the end marker.
			sb.AppendLine($"\tMethod:");
			sb.AppendLine($"\t at {method}, line {line}");
			sb.AppendLine($"\t in {sourceFile}");

			sb.AppendLine(EntryEndLine);

			return sb.ToString();
		}

		private void BackupFile()
		{
			// Only one backup generation is kept. The old '.1.log' is deleted first so that
			// File.Move, which throws when the target exists, can succeed.
			if (File.Exists(m_logPath1))
			{
				File.Delete(m_logPath1);
			}

			File.Move(m_logPath, m_logPath1);
			// After the move, the next append finds no live file, and File.AppendAllText creates a
			// fresh one.
			m_currentSize = 0;
		}
	}
}
