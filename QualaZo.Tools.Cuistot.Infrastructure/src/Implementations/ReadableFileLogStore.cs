/*
 * Writes each log event as a single padded line to a file and rotates that file by size. Each
 * event method builds a line with the timestamp, a level word filling nine columns, the thread
 * name, and the source fitted to 30 columns by GetFormattedSource. It then passes the line to
 * AppendAllText. Under a lock shared by all instances, AppendAllText moves the live '.log' to a
 * single '.1.log' once the running size counter passes MaxSize, then appends. Method, line, source
 * file, additional info and exceptions are never written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

using QualaZo.Tools.Cuistot.Common.Logging;

namespace QualaZo.Tools.Cuistot.Infrastructure.Implementations
{
	public class ReadableFileLogStore : ILogStore
	{
		/// <summary>
		/// Because it is static, all instances of this class share one lock, whatever file they
		/// write.
		/// </summary>
		private static readonly object FileLock = new object();
		private static readonly long MaxSize = 25 * 1024 * 1024; // 25 Mo

		private readonly string m_logPath;
		private readonly string m_logPath1;

		/// <summary>
		/// Running size of the live file: seeded from its length on disk, increased by each line's
		/// string Length, and zeroed by BackupFile.
		/// </summary>
		private long m_currentSize;

		public ReadableFileLogStore(string logPath)
		{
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
			var sb = new StringBuilder();
			// 'CRITICAL' plus one space fills the same nine columns as the padded shorter level
			// words, so the thread and source columns line up across lines.
			sb.AppendLine($"{timeOfEvent:yyyy-MM-dd HH:mm:ss.fff} CRITICAL [{ThreadName()}] ({GetFormattedSource(source)})\t{criticalMessage}");

			AppendAllText(sb.ToString());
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
			sb.AppendLine($"{timeOfEvent:yyyy-MM-dd HH:mm:ss.fff} ERROR    [{ThreadName()}] ({GetFormattedSource(source)})\t{errorMessage}");

			AppendAllText(sb.ToString());
		}

		/// <summary>
		/// Creates a text containing an information log
		/// </summary>
		/// <param name="timeOfEvent">The instant the information is produced to be logged.</param>
		/// <param name="method">The method from which information is logged.</param>
		/// <param name="line">The line in the source code from which information is logged.</param>
		/// <param name="sourceFile">The name of the file containing the method.</param>
		/// <param name="source">Where the method is.</param>
		/// <param name="informativeMessage">What happened.</param>
		/// <param name="additionalInfo">More details.</param>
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
			sb.AppendLine($"{timeOfEvent:yyyy-MM-dd HH:mm:ss.fff} INFO     [{ThreadName()}] ({GetFormattedSource(source)})\t{informativeMessage}");

			AppendAllText(sb.ToString());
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
			var sb = new StringBuilder();
			// The performance message itself is not written. In its place come the start time and
			// the duration to two decimals, e.g. 'for a duration of 12.35 ms'.
			sb.AppendLine($"{timeOfEvent:yyyy-MM-dd HH:mm:ss.fff} PERF     [{ThreadName()}] ({GetFormattedSource(source)})\tstarted at {startedAt:yyyy-MM-dd HH:mm:ss.fff} for a duration of {elapsedTime:F2} ms");

			AppendAllText(sb.ToString());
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
			var sb = new StringBuilder();
			sb.AppendLine($"{timeOfEvent:yyyy-MM-dd HH:mm:ss.fff} TRACE    [{ThreadName()}] ({GetFormattedSource(source)})\t{traceMessage}");

			AppendAllText(sb.ToString());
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
			sb.AppendLine($"{timeOfEvent:yyyy-MM-dd HH:mm:ss.fff} WARNING  [{ThreadName()}] ({GetFormattedSource(source)})\t{warningMessage}");

			AppendAllText(sb.ToString());
		}

		private static string GetFormattedSource(string source)
		{
			// Sources of 30 characters or fewer are right-padded to exactly 30; a 10-character
			// source gets 20 trailing spaces.
			if (source.Length <= 30)
			{
				return $"{source,-30}";
			}

			// Longer sources keep only their last 27 characters, padded to 30. A 40-character
			// source therefore loses its first 13 characters and ends in three spaces.
			var suffix = source.Substring(Math.Max(0, source.Length - 27));

			return $"{suffix,-30}";
		}

		private static string ThreadName()
		{
			Thread thread = Thread.CurrentThread;

			if (!string.IsNullOrEmpty(thread.Name))
			{
				return $"{thread.Name}";
			}

			// Unnamed threads show their managed id with at least two digits, e.g. '07'.
			return $"{thread.ManagedThreadId:D2}";
		}

		private void AppendAllText(string contents)
		{
			lock (FileLock)
			{
				// The size is tested before writing, so the live file may exceed MaxSize by one
				// line until the next write rotates it.
				if (m_currentSize > MaxSize)
				{
					BackupFile();
				}

				File.AppendAllText(m_logPath, contents);
				m_currentSize += contents.Length;
			}
		}

		private void BackupFile()
		{
			// The previous backup is removed so that File.Move does not throw on an existing
			// target. Only one backup generation survives.
			if (File.Exists(m_logPath1))
			{
				File.Delete(m_logPath1);
			}

			File.Move(m_logPath, m_logPath1);
			m_currentSize = 0;
		}
	}
}
