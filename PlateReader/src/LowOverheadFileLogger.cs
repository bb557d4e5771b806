/*
 * Writes log lines straight to a file in the shared log directory, opening it lazily while the
 * source is active and closing it when the source goes inactive. Every MaxEntryCount writes, the
 * file is rotated into a single "(1)" backup. An error backup renames both files with the error
 * message in front, keeping them apart from the live log. Writes, rotation and error backups share
 * one lock, and the writer field is checked once outside that lock and again inside it.
 */
using System;
using QualaZo.Common.Utilities.Files;
using System.IO;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time;

namespace Lantedor.LicensePlateManagement.PlateReader
{
	internal class LowOverheadFileLogger : LowOverheadLogger, ILowOverheadFileLogger, IDisposable
	{
		#region Properties

		/// <summary>
		/// Rotation threshold in lines written: by default the 10000th write triggers a rotation
		/// and the count restarts at zero.
		/// </summary>
		public int MaxEntryCount { get; set; } = 10000;
		#endregion

		#region Events
		#endregion

		#region Event Handlers
		#endregion

		#region Public Methods

		public override void LogError(string message, Exception exception)
		{
			// Only the message is written; the exception argument is not recorded.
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
		/// Called for each registered logger by the base backup methods. The live file becomes
		/// "[message]name.log", and a rotation backup, if present, becomes "[message]name(1).log".
		/// A new live file then starts with a line pointing to the error name.
		/// </summary>
		protected override void BackupFileForErrorCondition(string errorMessage)
		{
			if (m_streamWriter == null)
			{
				return;
			}

			lock (m_lock)
			{
				try
				{
					m_streamWriter.WriteLine(QuickDateTime.Now.ToString(DateTimeFormat) + " Starting backup.");
					// Closing first releases the file so it can be moved. CloseFile takes the same
					// lock again, which Monitor allows on the same thread.
					CloseFile();

					FileRename(m_logFilePath, CombineFilePath(LogFilename, errorMessage, null));

					if (m_backupDone)
					{
						FileRename(m_logBackupFilePath, CombineFilePath(LogFilename, errorMessage, BackupSuffix));
						m_backupDone = false;
					}
					m_streamWriter = new StreamWriterWithFlush(m_logFilePath);
					m_streamWriter.WriteLine("Previous data in " + errorMessage);
				}
				catch (Exception e)
				{
					Log.LogError("Plate Reader", "Cannot backup file " + m_logFilePath, e);
				}
			}
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Runs inside DoLog's lock right after a write. The backup path is fixed, so each rotation
		/// replaces the previous "(1)" file through FileRename.
		/// </summary>
		private void BackupFileIfNecessary()
		{
			m_entryCount++;
			if (m_entryCount < MaxEntryCount)
			{
				return;
			}

			m_entryCount = 0;

			try
			{
				// ReSharper disable once PossibleNullReferenceException
				m_streamWriter.Dispose();
				m_streamWriter = null;

				FileRename(m_logFilePath, m_logBackupFilePath);
				m_backupDone = true;

				m_streamWriter = new StreamWriterWithFlush(m_logFilePath);
				m_streamWriter.WriteLine("Previous data in " + m_logBackupFilePath);
			}
			catch (Exception e)
			{
				Log.LogError("Plate Reader", "Cannot backup file " + m_logFilePath, e);
			}
		}

		private void CloseFile()
		{
			if (m_streamWriter == null)
			{
				return;
			}

			lock (m_lock)
			{
				if (m_streamWriter == null)
				{
					return;
				}

				try
				{
					m_streamWriter.Dispose();
					m_streamWriter = null;
				}
				catch (Exception e)
				{
					Log.LogError("Plate Reader", "Cannot close " + m_logFilePath, e);
				}
			}
		}

		/// <summary>
		/// Type labels are padded to twelve characters so messages line up after the round-trip "o"
		/// timestamp.
		/// </summary>
		private void DoLog(string type, string message)
		{
			OpenFileIfNecessary();

			if (m_streamWriter == null)
				// This happens if the log is closed because the log is not active while we are trying to log.
			{
				return;
			}

			lock (m_lock)
			{
				if (m_streamWriter == null)
				{
					return;
				}

				m_streamWriter.WriteLine(QuickDateTime.Now.ToString(DateTimeFormat) + " " + type + message);
				BackupFileIfNecessary();
			}
		}

		/// <summary>
		/// Deletes any existing destination, then moves the file. Only UnauthorizedAccessException
		/// is retried, with no delay and for at most 100 attempts, before being rethrown; other
		/// exceptions go straight to the caller.
		/// </summary>
		private static void FileRename(string sourceFilename, string destinationFilename)
		{
			var done = false;
			var count = 0;
			while (!done)
			{
				try
				{
					count++;
					if (File.Exists(destinationFilename))
					{
						File.Delete(destinationFilename);
					}
					File.Move(sourceFilename, destinationFilename);
					done = true;
				}
				catch (UnauthorizedAccessException)
				{
					if (count >= 100)
					{
						throw;
					}
				}
			}
		}

		private void OpenFileIfNecessary()
		{
			if (IsSourceActive)
			{
				if (m_streamWriter != null)
				{
					return;
				}

				lock (m_lock)
				{
					if (m_streamWriter != null)
					{
						return;
					}

					try
					{
						m_streamWriter = new StreamWriterWithFlush(m_logFilePath, true);
					}
					catch (Exception e)
					{
						Log.LogError("Plate Reader", "Cannot open " + m_logFilePath, e);
					}
				}
			}
			else
			{
				CloseFile();
			}
		}

		protected override void SourceActiveChanged(bool newStatus)
		{
			if (!newStatus)
			{
				CloseFile();
			}
		}
		#endregion

		public void Dispose()
		{
			CloseFile();
		}


		/// <summary>
		/// The base constructor has already set the shared directory, so these paths resolve:
		/// source "Reader" with prefix "A B" gives "ReaderAB.log" and "ReaderAB(1).log".
		/// </summary>
		public LowOverheadFileLogger(string sourceName, string prefix) : base(sourceName, prefix)
		{
			m_logFilePath = CombineFilePath(LogFilename, null, null);
			m_logBackupFilePath = CombineFilePath(LogFilename, null, BackupSuffix);
		}

		#region Data members

		private const string BackupSuffix = "(1)";
		private readonly string m_logBackupFilePath;
		private readonly string m_logFilePath;
		private readonly object m_lock = new object();
		/// <summary>
		/// Volatile so the unlocked null checks see a writer set or cleared by another thread.
		/// </summary>
		private volatile StreamWriter m_streamWriter;
		private int m_entryCount;
		private bool m_backupDone;
		#endregion
	}
}
