using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.SqlServerCe;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using EntityFramework.Extensions;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;

namespace Sharp.Storage.SqlServerCe
{
    public class PlatesRepository : IPlatesRepository, IDisposable
    {
        #region Fields

        internal static string MessageManagerCategory = "Store & Forward";

        private const string InsufficientDiskSpaceErrorString =
            "Insufficient disk space to complete the operation.";

        /// <summary>
        /// Maximum size that will be recorded in the database file is 4GB.
        /// The actual max size of the database is controlled by the SQLCE MaxFileSize configuration
        /// </summary>
        private const long MaxDatabaseSizeInBytes = 4000L * 1024 * 1024;

        /// <summary>
        /// The delay before storing pending reads in ms.
        /// </summary>
        private const int PendingReadFlushTimeout = 5000;

        /// <summary>
        /// The amount of free space that must remain on the drive.
        /// </summary>
        private const long RequiredFreeSpaceOnDriveInMb = 50;

        private const int RetryAttempsLimit = 4;

        /// <summary>
        /// The max database connection size in Mb
        /// </summary>
        private const long MaxDatabaseConnectionSizeInMb = 4050;

        /// <summary>
        /// Count of reads added since the last successful Save; ten of them trigger a save.
        /// </summary>
        private int m_bnPendingReads;

        private bool m_databaseIsFull;

        private string m_databasePath;

        private PlatesContext m_platesContext;

        private bool m_disposed;

        private bool m_insufficientDiskSpace;

        /// <summary>
        /// Envelopes held in use between AddPlate and a successful save or the retry limit.
        /// </summary>
        private readonly List<IPlateEnvelope> m_pendingEnvelopes;

        /// <summary>
        /// Reset to 0 on every successful save and whenever the limit is reached.
        /// </summary>
        private int m_retryCount;

        private readonly Timer m_storePendingReadsTimer;

        #endregion

        #region Properties

        /// <summary>
        /// Guards the context, the pending list and the counters; the flush timer callback takes it
        /// too.
        /// </summary>
        protected readonly object Lock = new object();

        protected string ConnectionString
        {
            get
            {
                // The size limit of 4050 MB sits just above the 4000 MB check in AddPlate, so the
                // app stops inserting before the engine reports the file as full.
                return $"Data Source = |DataDirectory|{m_databasePath};" +
                       $"Max Database Size={MaxDatabaseConnectionSizeInMb};" +
                       $"flush interval=1;" +
                       $"autoshrink threshold=1";
            }
        }

        public bool IsDatabaseFull => m_databaseIsFull;

        public string DatabasePath => m_databasePath;

        #endregion

        #region Constructor/destructor

        public PlatesRepository(string connectionString)
        {
            m_retryCount = 0;
            m_databasePath = connectionString;
            m_platesContext = new PlatesContext(ConnectionString);
            m_pendingEnvelopes = new List<IPlateEnvelope>();
            // A due time and period of -1 create the timer disabled; AddPlate arms it.
            m_storePendingReadsTimer = new Timer(delegate { OnTimerElapsed(null); }, null, -1, -1);
        }

        public void Dispose()
        {
            if (!m_disposed) {
                m_storePendingReadsTimer.Dispose();
                lock (Lock) {
                    m_platesContext.Dispose();
                }
                m_disposed = true;
            }
        }

        #endregion

        public void AddPlate(IPlateEnvelope plateEnvelope)
        {
            // The timer is disposed at this point, so calling Change on it would throw.
            if (m_disposed) {
                return;
            }

            // Postpone the save of pending reads. If more reads are added before the interval has elapsed the timer will be reset.
            // Saving more than one read at a time is more efficient than saving one at a time.
            m_storePendingReadsTimer.Change(PendingReadFlushTimeout, 0);

            // Once the full flag is set, reads are dropped until a delete clears it.
            if (m_databaseIsFull) {
                return;
            }

            try {
                lock (Lock) {
                    m_platesContext.InitializeIfNecessary();

                    // If the database has reached the maximum allowed size in bytes, don't add the read
                    // and warn the user that the database is full.
                    if (GetDatabaseSize() > MaxDatabaseSizeInBytes) {                        
                        // The limit is 4,194,304,000 bytes (4000 × 1024 × 1024).
                        Log.LogWarning(MessageManagerCategory, string.Format(CultureInfo.InvariantCulture, "Database size {0} is over the limit of {1}. No more reads will be stored.", GetDatabaseSize(), MaxDatabaseSizeInBytes), null);
                        m_databaseIsFull = true;
                        return;
                    }

                    // Store the read if there is enough space
                    if (Drive.AvailableSpace(GetDatabaseFilePath()) < RequiredFreeSpaceOnDriveInMb) {
                        if (!m_insufficientDiskSpace) {
                            m_insufficientDiskSpace = true;
                            Log.LogWarning(MessageManagerCategory, string.Format("Insufficient space left on drive to store reads in {0}. Will resume storing reads when space is made available.", m_databasePath), null);
                        }

                        return;
                    }

                    // Marks the envelope in use; Save or the retry limit releases it with EndUse.
                    plateEnvelope.StartUse();
                    m_pendingEnvelopes.Add(plateEnvelope);
                    m_bnPendingReads++;
                    m_platesContext.Plates.Add(plateEnvelope.Plate);

                    // Save the pending reads if we have met the max pending reads count.
                    if (m_bnPendingReads >= 10) {
                        // Ten reads trigger an immediate save, and any smaller batch waits for the
                        // timer.
                        Save();
                    }

                    if (m_insufficientDiskSpace) {
                        Log.LogInformation(MessageManagerCategory, string.Format(CultureInfo.InvariantCulture, "Drive no longer has insufficient space. Resuming inserting records into the database"));
                        m_insufficientDiskSpace = false;
                    }
                }
            }
            catch (DbUpdateException ex) {
                // Find and remove the rows that cannot be saved
                if (ex.Entries.Any()) {
                    foreach (var entry in ex.Entries) {
                        Log.LogWarning(MessageManagerCategory, $"Plate with ID {((Plate)entry.Entity).Id} cannot be saved in database. See exception for details", ex);
                        // Removing the entity from Local detaches the unsaveable row so the next
                        // save does not fail on it again.
                        m_platesContext.Plates.Local.Remove((Plate)entry.Entity);
                    }
                }

                // Save again
                Save();
            }
            catch (Exception ex) {
                // The base exception holds the SQL Server Compact error code.
                var sqlException = ex.GetBaseException() as SqlCeException;

                // Ignore when trying to insert duplicate record. 
                // It seems to be common to get this exception when the camera is giving duplicate reads.
                if(sqlException != null && sqlException.NativeError == 2627)
                {
                    return;
                }

                HandleSqlException(ex, "Error reading plate from database. Database is full and no more records will be inserted.");

                // An out-of-space error sets the flag and is not retried; other errors go to the
                // retry path.
                if (ex.Message.Contains(InsufficientDiskSpaceErrorString) && !m_insufficientDiskSpace) {
                    m_insufficientDiskSpace = true;
                    Log.LogWarning(MessageManagerCategory, "Insufficient space left on drive to store reads. Will resume storing reads when space is made available.", ex);
                }
                else {
                    RetrySaveChangesIfNecessary(ex);
                }
            }
        }

        public ulong Clean()
        {
            ulong sizeBefore = GetDatabaseSize();
            DeletePlates();
            ulong sizeAfter = GetDatabaseSize();
            // If the file grew or kept its size, nothing was freed and the result is 0.
            return sizeBefore > sizeAfter ? sizeBefore - sizeAfter : 0;
        }

        public bool DeletePlateById(Guid id)
        {
            lock (Lock) {
                try {
                    m_platesContext.InitializeIfNecessary();

                    // Querying by anything other than the Id primary key often results in a SQL CE timeout. This is  not exactly clear but it is a fact.
                    var platesQuery = m_platesContext.Plates.Where(t => t.Id == id);

                    ExecuteDeleteQuery(platesQuery);
                }
                catch (Exception ex) {
                    if (HandleSqlException(ex, "Error deleting plate from database. Database is full and no more records will be inserted.")) {
                        return false;
                    }

                    Log.LogError(MessageManagerCategory, string.Format(CultureInfo.InvariantCulture, "Error deleting stored plate {0} from database", id), ex);

                    return false;
                }

                // Any successful delete clears the full flag, even when no rows matched.
                RemoveDatabaseIsFull();
                return true;
            }
        }

        public bool DeletePlates()
        {
            lock (Lock) {
                m_platesContext.InitializeIfNecessary();

                try {
                    // Execute straight up SQL to get around LinqToEntities limits.
                    // Due to the way Linq to entities adds a filtering table about record to remove it cannot generate a 
                    // query without the IN clause. All other approaches result in unusable database queries.
                    // DO NOT USE IQueryable expression delete methods! 
                    m_platesContext.Database.ExecuteSqlCommand("DELETE FROM [Plates]");
                }
                catch (Exception ex) {
                    if (HandleSqlException(ex, "Error deleting plates from database. Database is full and no more records will be inserted.")) {
                        return false;
                    }

                    Log.LogError(MessageManagerCategory, "Error deleting stored plates from database", ex);
                    return false;
                }

                RemoveDatabaseIsFull();
                return true;
            }
        }

        public bool DeletePlates(Func<IQueryable<Plate>, IQueryable<Plate>> query)
        {
            lock (Lock) {
                try {
                    m_platesContext.InitializeIfNecessary();
                    // The caller's filter is applied to the full Plates set and then run as one
                    // SQL delete.
                    var platesQuery = query(m_platesContext.Plates.AsQueryable());
                    ExecuteDeleteQuery(platesQuery);
                }
                catch (Exception ex) {
                    if (HandleSqlException(ex, "Error deleting plates from database. Database is full and no more records will be inserted.")) {
                        return false;
                    }

                    Log.LogError(MessageManagerCategory, "Error deleting stored plates from database", ex);
                    return false;
                }

                RemoveDatabaseIsFull();
                return true;
            }
        }

        public ulong GetDatabaseSize()
        {
            // A missing file counts as 0 bytes, so the size check passes before the database
            // exists.
            var databaseFilePath = GetDatabaseFilePath();
            if (!File.Exists(databaseFilePath)) {
                return 0;
            }

            ulong databaseSize = 0;

            try {
                var dbFile = new FileInfo(databaseFilePath);
                databaseSize = dbFile.Length < 0 ? 0 : (ulong) dbFile.Length;
            }
            catch (Exception ex) {
                Log.LogError(MessageManagerCategory, "Unable to get the database size.", ex);
            }

            return databaseSize;
        }

        public ulong GetMaxDatabaseSize()
        {
            return MaxDatabaseSizeInBytes;
        }

        public IQueryable<Plate> GetPlates()
        {
            lock (Lock) {
                m_platesContext.InitializeIfNecessary();

                try {
                    // The plates are read here, under the lock, so errors while reading them are
                    // caught here.
                    return m_platesContext.Plates.Include(t => t.PlateAnalytics).ToList().AsQueryable();
                }
                catch (Exception ex) {
                    HandleSqlException(ex, "Error getting plates from database. Database is full and no more records will be inserted.");
                }

                return new List<Plate>().AsQueryable();
            }
        }

        public IEnumerable<Plate> GetPlates(int numberOfPlates)
        {
            lock (Lock) {
                try {
                    // Let's make sure all the pending entries in linq to entities are committed.
                    Save();

                    // Priority reads fill the batch first; for example, asking for 10 with 3
                    // flagged returns those 3 plus 7 unflagged ones.
                    var plates = m_platesContext.Plates.Where(p => p.ForwardFirst).OrderBy(t => t.TimeStamp).Take(numberOfPlates).Include(a => a.PlateAnalytics).ToList();

                    // Fill the others with non marked ids.
                    if (plates.Count < numberOfPlates) {
                        plates.AddRange(m_platesContext.Plates.Where(p => !p.ForwardFirst).OrderBy(t => t.TimeStamp).Take(numberOfPlates - plates.Count)
                            .Include(a => a.PlateAnalytics).ToList());
                    }

                    // Make sure each plate object is reloaded from database.
                    foreach (var plate in plates) {
                        // Reload overwrites tracked copies with the stored values.
                        m_platesContext.Entry(plate).Reload();
                    }

                    return plates;
                }
                catch (Exception ex) {
                    HandleSqlException(ex, "Error getting plates from database. Database is full and no more records will be inserted.");
                }

                return new List<Plate>();
            }
        }

        public void Initialize()
        {
            // Initialization happens on demand through InitializeIfNecessary.
            throw new NotSupportedException();
        }

        public int NumberOfStoredPlates()
        {
            lock (Lock) {
                m_platesContext.InitializeIfNecessary();

                var numberOfRecords = 0;

                try {
                    return m_platesContext.Plates.AsNoTracking().Count();
                }
                catch (Exception ex) {
                    // If database is full, then there is no records and thus return zero
                    if (HandleSqlException(ex, "Error initializing database. Database is full and no more records will be inserted.")) {
                        return numberOfRecords;
                    }

                    Log.LogError(MessageManagerCategory, "Error reading number stored plates from database", ex);
                }

                return numberOfRecords;
            }
        }

        public void Save()
        {
            lock (Lock) {
                try {
                    m_platesContext.SaveChanges();
                    foreach(var read in m_pendingEnvelopes)
                    {
                        read.EndUse();
                    }
                    m_pendingEnvelopes.Clear();
                    m_bnPendingReads = 0;

                    // Cancels the pending timer flush because nothing is left to save.
                    m_storePendingReadsTimer.Change(-1, -1);
                    m_retryCount = 0;
                }
                catch (DbUpdateException ex) {
                    // Find and remove the rows that cannot be saved
                    if (ex.Entries.Any()) {
                        foreach (var entry in ex.Entries) {
                            Log.LogWarning(MessageManagerCategory, $"Plate with ID {((Plate)entry.Entity).Id} cannot be saved in database. See exception for details", ex);
                            m_platesContext.Plates.Local.Remove((Plate)entry.Entity);
                        }
                    }

                    // Save again, or count a failed attempt when no rows were identified
                    if (ex.Entries.Any()) {
                        Save();
                    }
                    else {
                        RetrySaveChangesIfNecessary(ex);
                    }
                }
                catch (Exception ex) {
                    var sqlException = ex.GetBaseException() as SqlCeException;

                    // Ignore when trying to insert duplicate record. 
                    // It seems to be common to get this exception when the camera is giving duplicate reads.
                    if (sqlException != null && sqlException.NativeError == 2627)
                    {
                        return;
                    }

                    HandleSqlException(ex, "Error reading plate from database. Database is full and no more records will be inserted.");

                    if (ex.Message.Contains(InsufficientDiskSpaceErrorString) && !m_insufficientDiskSpace) {
                        m_insufficientDiskSpace = true;
                        Log.LogWarning(MessageManagerCategory, "Insufficient space left on drive to store reads. Will resume storing reads when space is made available.", ex);
                    }
                    else {
                        RetrySaveChangesIfNecessary(ex);
                    }
                }
            }
        }

        public void UpdateForwardFirst(IEnumerable<Guid> readIds)
        {
            lock (Lock) {
                m_platesContext.InitializeIfNecessary();

                // Contains becomes an IN list, so a very large set of ids gives a long query.
                var queryable = m_platesContext.Plates.Where(t => readIds.Contains(t.Id));

                foreach (var plate in queryable) {
                    plate.ForwardFirst = true;
                }
                // Change detection is off, so this relies on the context detecting the
                // ForwardFirst changes during SaveChanges.
                m_platesContext.SaveChanges();
            }
        }

        public void ResetDatabase()
        {
            // Only registers the initializer; it takes effect the next time a context initializes.
            Database.SetInitializer(new DropCreateDatabaseIfModelChanges<PlatesContext>());
        }

        #region Implementation

        public event EventHandler RetryLimitReached;

        private void ExecuteDeleteQuery(IQueryable<Plate> plates)
        {
            ObjectQuery<Plate> objectQuery = plates.ToObjectQuery();

            // cast to string because the generated T-SQL can be cast to a string 
            // but not as an IEnumerable<String> as the compiler suggest
            string t_result = objectQuery.ToTraceString();

            // Wraps the generated SELECT in a subquery because SQL CE cannot delete directly from
            // a joined query.
            t_result = string.Format("DELETE FROM [Plates] WHERE Id IN (SELECT a.Id FROM ({0}) a)", t_result);
            var parameters = new List<SqlCeParameter>();

            foreach (var param in objectQuery.Parameters) {
                SqlCeParameter parm = new SqlCeParameter(param.Name, param.Value);
                parm.Direction = ParameterDirection.Input;
                parm.IsNullable = false;

                // Guid and DateTime values get explicit types because SQL CE cannot infer them.
                if (param.Value is Guid) {
                    parm.DbType = DbType.Guid;
                    parm.SqlDbType = SqlDbType.UniqueIdentifier;
                }

                if (param.Value is DateTime) {
                    parm.DbType = DbType.DateTime;
                    parm.SqlDbType = SqlDbType.DateTime;
                }

                parameters.Add(parm);
            }

            m_platesContext.Database.ExecuteSqlCommand(t_result, parameters.ToArray());
        }

        /// <summary>
        ///     Handle SQL exception
        /// </summary>
        /// <param name="exception">SQL Exception</param>
        /// <param name="logMessage">Log message</param>
        /// <returns>Was the SQL exception handled. If not, caller should handle it.</returns>
        private bool HandleSqlException(Exception exception, string logMessage)
        {
            var sqlCeException = exception.GetBaseException() as SqlCeException;

            // 25104 => Database is full
            if (sqlCeException != null && sqlCeException.NativeError == 25104 && !m_databaseIsFull) {
                Log.LogWarning(MessageManagerCategory, logMessage, sqlCeException);
                m_databaseIsFull = true;

                // Mark the exception when the database is full
                return true;
            }

            // 25046 => "The database was not shut down. You must run recovery by using the Connection property."
            // The database file is corrupted, so it would need to be reset
            if (sqlCeException != null && sqlCeException.NativeError == 25046) {
                // Replaces the context so the next operation opens a new connection to the file.
                m_platesContext.Dispose();
                m_platesContext = new PlatesContext(ConnectionString);
            }

            return false;
        }

        private void OnTimerElapsed(object sender)
        {
            if (m_disposed) {
                return;
            }

            lock (Lock) {
                // Save releases the envelopes, resets the counter and handles save errors.
                Save();
            }
        }

        private string GetDatabaseFilePath()
        {
            var dataDirectory = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory;
            return Path.Combine(dataDirectory, m_databasePath.TrimStart('\\', '/'));
        }

        private void RemoveDatabaseIsFull()
        {
            if (m_databaseIsFull) {
                Log.LogInformation(MessageManagerCategory, string.Format(CultureInfo.InvariantCulture, "Database is no longer full. Resuming inserting records into the database"));
                m_databaseIsFull = false;
            }
        }

        private void RetrySaveChangesIfNecessary(Exception ex)
        {
            // Limit attempts to save so we don't lock up the temp file.
            if (m_retryCount >= RetryAttempsLimit) {
                RetryLimitReached?.Invoke(this, new EventArgs());

                // Mark pending reads as dirty so they are discarded.
                foreach (var read in m_pendingEnvelopes) {
                    read.EndUse();
                }
                // Only the envelopes are released; their plates remain added to the context and
                // are saved on the next successful save.
                m_pendingEnvelopes.Clear();

                m_bnPendingReads = 0;
                m_retryCount = 0;
                Log.LogError(MessageManagerCategory, "Error saving changes to database", ex);
            }
            else {
                m_retryCount++;
                Save();
            }
        }

        #endregion
    }
}
