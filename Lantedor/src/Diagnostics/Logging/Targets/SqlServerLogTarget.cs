/*
 * Log target that writes entries to a SQL Server LogEntry table. On initialize it reads its
 * settings, creates the tables if they are absent, and runs a cleanup that keeps rescheduling
 * itself for a daily time of day. Entries are queued onto a worker thread and inserted one
 * connection at a time. Insert and cleanup failures share one counter. Once the counter reaches
 * MaxNumberOfErrors, new entries are dropped and cleanup stops rescheduling. A ten-minute one-shot
 * timer then zeroes the counter, clears the queue and restarts cleanup.
 */
#region

using System;
using System.Data.SqlClient;
using System.Threading;
using Lantedor.Diagnostics.Logging.Targets.Core;
using Lantedor.Threading;

#endregion

namespace Lantedor.Diagnostics.Logging.Targets
{
    public class SqlServerLogTarget : LogTarget
    {
        #region Private Constants

        private const string DeleteLogEntriesCommand = "declare @count int;\r\n" +
                                                        "                                                    declare @rowsToDelete int;\r\n\r\n" +
                                                        "                                                    set @count = (select count(*) from LogEntry with(TABLOCKX));\r\n" +
                                                        "                                                    set @rowsToDelete = @count - @maxcount/2;\r\n\r\n" +
                                                        "                                                    if(@count >= @maxcount)\r\n" +
                                                        "                                                    begin\r\n" +
                                                        "                                                        delete t1 from (select top (@rowsToDelete) * from LogEntry order by timestamp asc) t1;\r\n" +
                                                        "                                                    end";

        /// <summary>
        /// The parameter names here must match the SqlParameter names added in SaveToDatabase.
        /// </summary>
        private const string InsertLogEntryCommand = "INSERT INTO [LogEntry]\r\n" +
                                                       "                                               ([TimeStamp]\r\n" +
                                                       "                                               ,[AppDomainname]\r\n" +
                                                       "                                               ,[LoggerFullName]\r\n" +
                                                       "                                               ,[LoggerName]\r\n" +
                                                       "                                               ,[LogSeverity]\r\n" +
                                                       "                                               ,[Message]\r\n" +
                                                       "                                               ,[DetailedMessage]\r\n" +
                                                       "                                               ,[Context]\r\n" +
                                                       "                                               ,[ThreadId]\r\n" +
                                                       "                                               ,[ThreadName]\r\n" +
                                                       "                                               ,[Exception])\r\n" +
                                                       "                                                VALUES (@TimeStamp,@AppDomainname,@LoggerFullName,@LoggerName,@LogSeverity,@Message,@DetailedMessage,@Context,@ThreadId,@ThreadName, @Exception)";

        /// <summary>
        /// Each table is created only when it does not already exist, so this script can run on
        /// every initialize. The clustered index on TimeStamp matches the oldest-first ordering
        /// used by the delete.
        /// </summary>
        private const string CreateTableCommand =
                                            @"SET ANSI_NULLS ON
                                                SET QUOTED_IDENTIFIER ON

                                                IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[VersionInfo]') AND type in (N'U'))
                                                BEGIN
                                                    CREATE TABLE [dbo].[VersionInfo](
                                                        [DBType] [int] NOT NULL, 
                                                        [VersionNo] [int] NOT NULL)

                                                    INSERT INTO [dbo].[VersionInfo]([DBType],[VersionNo])
                                                    VALUES('512','1')
                                                END

                                                IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[LogEntry]') AND type in (N'U'))
                                                BEGIN
                                                    CREATE TABLE [dbo].[LogEntry](
                                                        [TimeStamp] [datetime] NOT NULL,
                                                        [AppDomainname] [nvarchar](100) NOT NULL,
                                                        [LoggerFullName] [nvarchar](100) NOT NULL,
                                                        [LoggerName] [nvarchar](100) NOT NULL,
                                                        [LogSeverity] [int] NOT NULL,
                                                        [Message] [nvarchar](4000) NOT NULL,
                                                        [DetailedMessage] [nvarchar](4000) NULL,
                                                        [Context] [nvarchar](100) NULL,
                                                        [ThreadId] [int] NULL,
                                                        [ThreadName] [nvarchar](100) NULL,
                                                        [Exception] [nvarchar](4000) NULL
                                                    )

                                                    CREATE CLUSTERED INDEX [IX_LogEntry] ON [dbo].[LogEntry] 
                                                    (
                                                        [TimeStamp] ASC
                                                    )WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON)
                                                END";
        #endregion
        #region Private Fields

        /// <summary>
        /// Both timers are created without a due time. They only start when Change is called.
        /// </summary>
        private Timer m_cleanupEntriesTimer;
        private Timer m_maxErrorResetTimer;
        /// <summary>
        /// Running count of insert and cleanup failures, compared against MaxNumberOfErrors.
        /// </summary>
        private int m_maximumConnectionErrors;
        /// <summary>
        /// Guards changes to the failure count, which come from the worker thread, the cleanup
        /// timer callback and the reset timer callback.
        /// </summary>
        private readonly object m_errorCountLock = new object();
        private WorkerThread m_workerThread;

        #endregion Private Fields

        #region Public Properties

        public string Server { get; private set; }

        public string Database { get; private set; }

        private int MaximumNumberOfLogEntries { get; set; }

        /// <summary>
        /// Only its Hours and Minutes are used, as the time of day for cleanup. Days and seconds
        /// are ignored.
        /// </summary>
        private TimeSpan CleanupTimerTimeSpan { get; set; }

        public int MaxNumberOfErrors { get; set; }

        public int MaxWorkItems { get; set; }

        /// <summary>
        /// Whenever the new value reaches the limit, the setter arms the reset timer for ten
        /// minutes with no repeat. Each further failure while over the limit pushes the reset back
        /// by another ten minutes.
        /// </summary>
        public int MaximumConnectionErrors
        {
            get
            {
                return m_maximumConnectionErrors;
            }
            set
            {
                m_maximumConnectionErrors = value;
                if (!NumberOfErrorsIsValid)
                {
                    m_maxErrorResetTimer.Change((int)TimeSpan.FromMinutes(10).TotalMilliseconds, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// With the default limit of 10, counts 0 to 9 are valid and 10 or more suspend writes and
        /// cleanup.
        /// </summary>
        private bool NumberOfErrorsIsValid
        {
            get
            {
                return m_maximumConnectionErrors < MaxNumberOfErrors;
            }
        }

        #endregion Public Properties

        #region Protected Methods

        /// <summary>
        /// The order matters. Settings must supply Server and Database before the tables are
        /// created. Both timers must exist before the first cleanup, because that cleanup calls
        /// Change on m_cleanupEntriesTimer. The worker thread comes last, so if any earlier step
        /// throws, m_workerThread stays null and OnLogReceived drops every entry.
        /// </summary>
        protected override void OnInitialize()
        {
            try
            {
                ReadSettings();
                CreateTables();

                m_cleanupEntriesTimer = new Timer(CleanupTimerExpiredEventhandler, null, Timeout.Infinite, Timeout.Infinite);
                m_maxErrorResetTimer = new Timer(ResetMaxErrorTimer, null, Timeout.Infinite, Timeout.Infinite);
                // Runs one cleanup synchronously on this thread. Its finally block then schedules
                // the next run for the configured time.
                CleanupTimerExpiredEventhandler(null);

                m_workerThread = new WorkerThread();
            }
            catch (Exception e)
            {
                EventLogService.WriteErrorEntryFormat("Failed to initialize the sql logger {0}", e.ToString());
            }
        }

        private void CreateTables()
        {
            // The same integrated-security connection string is built for table creation, inserts
            // and cleanup.
            using (var sqlConnection = new SqlConnection($"server={Server};database={Database};Integrated Security=SSPI"))
            {
                using (var sqlCommand = sqlConnection.CreateCommand())
                {
                    sqlCommand.CommandText = CreateTableCommand;
                    sqlConnection.Open();
                    sqlCommand.ExecuteNonQuery();
                }
            }
        }

        protected override void OnDispose()
        {
            if (m_workerThread != null && !m_workerThread.Disposed) m_workerThread.Dispose();
            m_cleanupEntriesTimer?.Dispose();
            m_maxErrorResetTimer?.Dispose();
            base.OnDispose();
        }

        protected override void OnLogReceived(Logging.Core.LogEntry logEntry)
        {
            // Entries are dropped while the error limit is reached, and also when initialization
            // did not get as far as creating the worker thread.
            if (!NumberOfErrorsIsValid || m_workerThread == null)
            {
                return;
            }

            // The backlog is checked before queueing. With the default of 2000, an entry is still
            // queued when 2000 are waiting, so the queue can hold one more than MaxWorkItems.
            if (m_workerThread.QueueCount > MaxWorkItems)
            {
                return;
            }

            // The SqlServerLogEntry is built on the calling thread, and only that object travels
            // to the worker thread.
            m_workerThread.QueueWorkItem(SaveToDatabase, new SqlServerLogEntry(logEntry));
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Runs on the worker thread and opens a new connection for each entry. Every failure
        /// raises the shared counter and writes a warning. The failure that reaches the limit also
        /// writes an error entry.
        /// </summary>
        private void SaveToDatabase(SqlServerLogEntry logEntry)
        {
            try
            {
                using (var sqlConnection = new SqlConnection($"server={Server};database={Database};Integrated Security=SSPI"))
                {
                    using (var sqlCommand = sqlConnection.CreateCommand())
                    {
                        sqlCommand.CommandText = InsertLogEntryCommand;
                        sqlCommand.Parameters.Add(new SqlParameter("@TimeStamp", logEntry.TimeStamp));
                        sqlCommand.Parameters.Add(new SqlParameter("@AppDomainname", logEntry.AppDomainname));
                        sqlCommand.Parameters.Add(new SqlParameter("@LoggerFullName", logEntry.LoggerFullName));
                        sqlCommand.Parameters.Add(new SqlParameter("@LoggerName", logEntry.LoggerName));
                        sqlCommand.Parameters.Add(new SqlParameter("@LogSeverity", logEntry.LogSeverity));
                        sqlCommand.Parameters.Add(new SqlParameter("@Message", logEntry.Message));
                        sqlCommand.Parameters.Add(new SqlParameter("@DetailedMessage", logEntry.DetailedMessage));
                        sqlCommand.Parameters.Add(new SqlParameter("@Context", logEntry.Context));
                        sqlCommand.Parameters.Add(new SqlParameter("@ThreadId", logEntry.ThreadId));
                        sqlCommand.Parameters.Add(new SqlParameter("@ThreadName", logEntry.ThreadName));
                        sqlCommand.Parameters.Add(new SqlParameter("@Exception", logEntry.Exception));

                        sqlConnection.Open();
                        sqlCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception exception)
            {
                // The increment goes through the property setter, so this is where the reset timer
                // gets armed.
                lock (m_errorCountLock) { ++MaximumConnectionErrors; }

                if (!NumberOfErrorsIsValid)
                {
                    EventLogService.WriteErrorEntry("Maximum number of connection errors reached");
                }

                EventLogService.WriteWarningEntryFormat("The sql logger failed {0}", exception);
            }
        }

        /// <summary>
        /// Moves the current time's hour and minute to the configured ones, keeping the current
        /// seconds. If that moment is already past, a day is added. Example: at 14:30:20 with
        /// CleanupTime 02:00, today's 02:00:20 is 12:30 in the past, so the interval is 24:00 -
        /// 12:30 = 11:30 and the timer fires at 02:00:20 the next day.
        /// </summary>
        private int GetCleanupTimerInterval()
        {
            var currentTime = DateTime.Now;
            currentTime = currentTime.AddHours(CleanupTimerTimeSpan.Hours - currentTime.Hour);
            currentTime = currentTime.AddMinutes(CleanupTimerTimeSpan.Minutes - currentTime.Minute);
            var value = currentTime - DateTime.Now;

            if (value.TotalMilliseconds < 0d) // If the cleanup date is before now, we go to the next day
            {
                value = new TimeSpan(24, 0, 0) + value;
            }

            return (int)value.TotalMilliseconds;
        }

        private void ReadSettings()
        {
            // Defaults are set first. Each setting below only overrides its default when present.
            // A value that fails to parse keeps the default, and the failure is not logged.
            MaximumNumberOfLogEntries = 10000;
            CleanupTimerTimeSpan = new TimeSpan(0);
            MaxNumberOfErrors = 10;
            MaxWorkItems = 2000;

            // Keys are case-sensitive, so only the exact spellings "Server", "Database" and so on
            // are read.
            if (Settings.Exists("Server"))
            {
                Server = Settings["Server"];
            }
            else
            {
                EventLogService.WriteWarningEntry("Failed to read server value from configuration file");
            }

            if (Settings.Exists("Database"))
            {
                Database = Settings["Database"];
            }
            else
            {
                EventLogService.WriteWarningEntry("Failed to read database value from configuration file");
            }

            if (Settings.Exists("MaxNumberOfErrors"))
            {
                int maxNumberOfErrors;

                if (!int.TryParse(Settings["MaxNumberOfErrors"], out maxNumberOfErrors))
                {
                    maxNumberOfErrors = MaxNumberOfErrors;
                }

                MaxNumberOfErrors = maxNumberOfErrors;
            }

            if (Settings.Exists("MaxWorkItems"))
            {
                if (!int.TryParse(Settings["MaxWorkItems"], out var maxWorkItems))
                {
                    maxWorkItems = MaxWorkItems;
                }

                MaxWorkItems = maxWorkItems;
            }

            if (Settings.Exists("MaxLogEntries"))
            {
                if (!int.TryParse(Settings["MaxLogEntries"], out var maximumNumberOfLogEntries))
                {
                    maximumNumberOfLogEntries = MaximumNumberOfLogEntries;
                }

                MaximumNumberOfLogEntries = maximumNumberOfLogEntries;
            }

            if (Settings.Exists("CleanupTime"))
            {
                // Parsed with TimeSpan.TryParse. For example, "02:30" gives a cleanup time of
                // 02:30.
                if (!TimeSpan.TryParse(Settings["CleanupTime"], out var cleanupTimerTimeSpan))
                {
                    cleanupTimerTimeSpan = CleanupTimerTimeSpan;
                }

                CleanupTimerTimeSpan = cleanupTimerTimeSpan;
            }
        }

        private void CleanupTimerExpiredEventhandler(object state)
        {
            // The timer is stopped while this handler runs, and only the finally block rearms it.
            m_cleanupEntriesTimer.Change(Timeout.Infinite, Timeout.Infinite);

            try
            {
                using (var sqlConnection = new SqlConnection($"server={Server};database={Database};Integrated Security=SSPI"))
                {
                    sqlConnection.Open();
                    // The delete runs inside a transaction that is committed after
                    // ExecuteNonQuery. If an exception is thrown before the commit, the
                    // transaction is not committed.
                    var sqlTransaction = sqlConnection.BeginTransaction();

                    using (var sqlCommand = sqlConnection.CreateCommand())
                    {
                        sqlCommand.Transaction = sqlTransaction;
                        sqlCommand.CommandText = DeleteLogEntriesCommand;
                        sqlCommand.Parameters.Add(new SqlParameter("@maxcount", MaximumNumberOfLogEntries));
                        sqlCommand.ExecuteNonQuery();
                        sqlCommand.Transaction.Commit();
                    }
                }
            }
            catch (Exception exception)
            {
                // A cleanup failure counts toward the same limit as insert failures and can
                // therefore suspend inserts as well.
                lock (m_errorCountLock) { ++MaximumConnectionErrors; }
                EventLogService.WriteErrorEntryFormat("Failed to delete log entries {0}", exception);
            }

            finally
            {
                // Once the limit is reached, cleanup is not rescheduled here. ResetMaxErrorTimer
                // restarts it after the counter is cleared.
                if (NumberOfErrorsIsValid)
                {
                    m_cleanupEntriesTimer.Change(GetCleanupTimerInterval(), Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Zeroes the counter, which stays below the limit and so does not re-arm this timer. It
        /// then discards work items still waiting and restarts the cleanup schedule, which the
        /// finally block above stopped rearming once the limit was reached.
        /// </summary>
        private void ResetMaxErrorTimer(object state)
        {
            lock (m_errorCountLock) { MaximumConnectionErrors = 0; }
            m_workerThread.ClearWorkItems();
            m_cleanupEntriesTimer.Change(GetCleanupTimerInterval(), Timeout.Infinite);
        }

        #endregion Private Methods
    }
}
