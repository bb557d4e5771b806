/*
 * Keeps the latest log lines in a fixed ring of 2000 strings and writes them to disk only when a
 * backup is requested. They are written oldest first, to a file named after the error message. The
 * ring is allocated only if the source is active when the logger is created; without it, logging
 * and backup do nothing.
 */
using System;
using QualaZo.Common.Utilities.Files;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time;

namespace Lantedor.LicensePlateManagement.PlateReader
{
	internal class LowOverheadMemoryLogger : LowOverheadLogger
	{
		#region Properties
		#endregion

		#region Events
		#endregion

		#region Event Handlers
		#endregion

		#region Public Methods

		public override void LogError(string message, Exception exception)
		{
			DoLog("Error       ", message);
		}

		public override void LogErrorAndBackupOnce(string message, Exception exception, string errorMessage)
		{
			DoLog("Error       ", message);
			BackupAllOnce(errorMessage);
		}

		public override void LogPerformance(string message)
		{
			DoLog("Performance ", message);
		}

		public override void LogWarning(string message, Exception exception)
		{
			DoLog("Warning     ", message);
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// "Starting backup." is logged before the lock, so it lands in the ring and appears in the
		/// file. "Backup done." is logged after the write, so it reaches only the next backup.
		/// </summary>
		protected override void BackupFileForErrorCondition(string errorMessage)
		{
			if (m_entries == null)
			{
				return;
			}

			LogPerformance("Starting backup.");

			lock (m_lock)
			{
				var backupPath = CombineFilePath(LogFilename, errorMessage, null);
				try
				{
					using (var streamWriter = new StreamWriterWithFlush(backupPath))
					{
						var index = 0;
						// A full ring starts at the slot after the newest entry, which holds the
						// oldest; with the newest at 5, it writes 6 to 1999 and then 0 to 5. A
						// partial ring starts at 0.
						if (m_entryCount == MaxEntryCount)
						{
							index = m_lastEntryIndex + 1;
							if (index >= MaxEntryCount)
							{
								index = 0;
							}
						}

						for (var i = 0; i < m_entryCount; i++)
						{
							streamWriter.WriteLine(m_entries[index]);
							index++;
							if (index >= MaxEntryCount)
							{
								index = 0;
							}
						}

						streamWriter.WriteLine(QuickDateTime.Now.ToString(DateTimeFormat) + " Backup done.");
					}
				}
				catch (Exception exception)
				{
					Log.LogError("Plate Reader", "Cannot backup file " + backupPath, exception);
				}
			}

			LogPerformance("Backup done.");
		}
		#endregion

		#region Private Methods

		private void DoLog(string type, string message)
		{
			if (m_entries == null)
				// This happens if the log is closed because the log is not active while we are trying to log.
			{
				return;
			}

			lock (m_lock)
			{
				// The index starts at -1 so the first entry lands in slot 0. After slot 1999 it
				// wraps to 0 and overwrites the oldest line.
				m_lastEntryIndex++;
				if (m_lastEntryIndex >= MaxEntryCount)
				{
					m_lastEntryIndex = 0;
				}

				if (m_entryCount < MaxEntryCount)
				{
					m_entryCount++;
				}

				m_entries[m_lastEntryIndex] = QuickDateTime.Now.ToString(DateTimeFormat) + " " + type + message;
			}
		}
		#endregion

		public LowOverheadMemoryLogger(string sourceName, string prefix) : base(sourceName, prefix)
		{
			if (Log.IsSourceActive(SourceName))
			{
				m_entries = new string[MaxEntryCount];
			}
		}

		#region Data members

		private const int MaxEntryCount = 2000;
		private readonly string[] m_entries;

		private readonly object m_lock = new object();
		private int m_entryCount;
		private int m_lastEntryIndex = -1;
		#endregion
	}
}
