/*
 * Base for the low-overhead loggers. Each instance registers its source with Log and keeps a
 * cached active flag that is refreshed on a background task. Each also joins a process-wide list,
 * so one call can back up every logger's data. The first logger constructed fixes the shared
 * directory that all log paths are built in, and error-triggered backups across the process are
 * capped at three.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Time;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.PlateReader
{
	internal abstract class LowOverheadLogger : ILowOverheadLogger
	{
		#region Properties

		/// <summary>
		/// Returns the cached flag at once. When more than a second has passed since the last
		/// completed check, it starts an asynchronous check, so the value can lag by one check.
		/// Math.Abs keeps the comparison working when TickCount wraps.
		/// </summary>
		public bool IsSourceActive
		{
			get
			{
				if (Math.Abs(Environment.TickCount - m_lastActiveFlagCheck) > 1000)
				{
					CheckIfLogIsActive();
				}
				return m_isSourceActive;
			}
		}

		public string Prefix { get; }

		public string SourceName { get; }

		#endregion

		#region Events
		#endregion

		#region Event Handlers
		#endregion

		#region Public Static Methods

		public static void BackupAll(string message)
		{
			lock (s_Lock)
			{
				DoBackup(message);
			}
		}

		/// <summary>
		/// Checked against the cap both before and inside the lock. The first three calls prefix
		/// their backups ERROR_00, ERROR_01 and ERROR_02, giving names like "ERROR_00_Timeout";
		/// later calls do nothing.
		/// </summary>
		public static void BackupAllOnce(string errorMessage)
		{
			if (s_backupAllCount >= MaxBackupAllCount)
			{
				return;
			}

			lock (s_Lock)
			{
				if (s_backupAllCount >= MaxBackupAllCount)
				{
					return;
				}

				var prefix = "ERROR_" + s_backupAllCount.ToString("d2");
				var message = prefix + "_" + errorMessage;

				DoBackup(message);

				s_backupAllCount++;
			}
		}

		/// <summary>
		/// Once the cap is reached, this sets the counter back to two, so the next backup reuses
		/// the ERROR_02 prefix instead of being dropped.
		/// </summary>
		public static void BackupAllPossiblyOverridingLast(string errorMessage)
		{
			lock (s_Lock)
			{
				if (s_backupAllCount >= MaxBackupAllCount)
				{
					s_backupAllCount = MaxBackupAllCount - 1;
				}
			}

			BackupAllOnce(errorMessage);
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// m_isPendingQuery stops a second query from starting while one runs, and finally clears
		/// it even if Log throws. SourceActiveChanged runs on the task's thread before the cached
		/// flag is updated. Because the flag starts false, a source found active on the first check
		/// raises SourceActiveChanged(true).
		/// </summary>
		public void CheckIfLogIsActive()
		{
			if (!m_isPendingQuery)
			{
				m_isPendingQuery = true;
				System.Action action = () =>
				{
					try
					{
						var tickCount = Environment.TickCount;
						var isActive = Log.IsSourceActive(SourceName);
						m_lastActiveFlagCheck = Environment.TickCount;
						if (m_isSourceActive != isActive)
						{
							SourceActiveChanged(isActive);
						}
						m_isSourceActive = isActive;

						var checkDuration = m_lastActiveFlagCheck - tickCount;
						const int thresholdMilliseconds = 1000;
						if (checkDuration > thresholdMilliseconds)
						{
							Log.LogWarning(nameof(LowOverheadLogger), $@"The call to {nameof(Log)}.{nameof(Log.IsSourceActive)} ({SourceName}) took more than {thresholdMilliseconds} ms ({checkDuration} ms)");
						}
					}
					finally
					{
						m_isPendingQuery = false;
					}
				};
				Task.Factory.StartNew(action);
				#endregion
			}
		}

		public abstract void LogError(string message, Exception exception);

		public abstract void LogErrorAndBackupOnce(string message, Exception exception, string errorMessage);

		public abstract void LogPerformance(string message);

		public abstract void LogWarning(string message, Exception exception);

		protected LowOverheadLogger(string sourceName, string prefix)
		{
			SourceName = sourceName;
			// Spaces are removed because the prefix becomes part of the file name.
			Prefix = prefix.Replace(" ", "");
			Log.RegisterSourceIfNecessary(sourceName);
			CheckIfLogIsActive();

			lock (s_Lock)
			{
				// Uses the platform logs directory when it exists, otherwise the folder of the
				// executing assembly.
				if (s_fileDirectory == null)
				{
					var checkPath = HardwareAbstractionFactory.Current.Directories.LogsDirectory;
					s_fileDirectory = Directory.Exists(checkPath)
						? checkPath
						: Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				}

				s_Loggers.Add(this);
			}
		}

		/// <summary>
		/// For example, "ReaderAB.log" with message "ERROR_00_X" and suffix "(1)" becomes
		/// "[ERROR_00_X]ReaderAB(1).log" in the shared directory; null parts are left out.
		/// </summary>
		protected static string CombineFilePath(string filename, string errorMessage, string suffix)
		{
			var name = Path.GetFileNameWithoutExtension(filename);
			var extension = Path.GetExtension(filename);

			if (errorMessage != null)
			{
				name = "[" + errorMessage + "]" + name;
			}

			if (suffix != null)
			{
				name += suffix;
			}

			return Path.Combine(s_fileDirectory, name + extension);
		}

		protected abstract void BackupFileForErrorCondition(string errorMessage);

		protected string LogFilename => SourceName + Prefix + ".log";

		protected string ErrorBackupFilePath(string errorMessage)
		{
			return CombineFilePath(SourceName + Prefix + ".log", errorMessage, null);
		}

		protected virtual void SourceActiveChanged(bool newStatus) { }

		protected const string DateTimeFormat = "o";

		/// <summary>
		/// Callers hold s_Lock, which also guards the list against concurrent registration.
		/// </summary>
		private static void DoBackup(string message)
		{
			foreach (var logger in s_Loggers)
			{
				logger.BackupFileForErrorCondition(message);
			}
		}

		#region Data members

		private const int MaxBackupAllCount = 3;
		private static readonly object s_Lock = new object();

		private static readonly List<LowOverheadLogger> s_Loggers = new List<LowOverheadLogger>();
		private volatile bool m_isPendingQuery;
		private bool m_isSourceActive;
		private int m_lastActiveFlagCheck;
		private static string s_fileDirectory;
		private static int s_backupAllCount;
		#endregion
	}
}
