/*
 * Stores license plate records through Entity Framework and adds, reads, counts, flags and deletes
 * them, each call opening its own context from the injected factory and disposing it before
 * returning. Clean deletes the whole database file. While it does, the m_isDeleting flag makes
 * most other calls skip their work and return a default result. Errors are caught and logged, not
 * thrown, so callers see false, zero or an empty list instead. The file path comes from the
 * connection's data source on first use and is cached in a static field, which is read and written
 * under the instance lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autofac.Features.OwnedInstances;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using System.Linq;
using System.Threading;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Microsoft.EntityFrameworkCore;

namespace Sharp.Infrastructure.Persistence
{
    public class PlatesRepository : IPlatesRepository, IDisposable
    {
        /// <summary>
        /// Static, so one cached path is shared by every repository instance; it is set to null
        /// after the file is deleted so that the next size query resolves it again.
        /// </summary>
        private static string             s_databasePath;
        /// <summary>
        /// Set only for the duration of DeletePlates; the public data methods test it first and
        /// return early rather than touch a file being removed.
        /// </summary>
        private        bool               m_isDeleting;
        private readonly string           MessageManagerCategory = "Store & Forward";
        private readonly object           m_dbFileLock           = new object();
        /// <summary>
        /// Each call yields an owned context, and disposing the Owned wrapper at the end of each
        /// using block ends that context's lifetime.
        /// </summary>
        private          Func<Owned<PlatesContext>> m_dbFactory;

        public PlatesRepository(Func<Owned<PlatesContext>> dbFactory)
        {
            m_dbFactory = dbFactory;
        }

        public void AddPlate(IPlateEnvelope plateEnvelope)
        {
            if (m_isDeleting)
            {
                return;
            }

            try
            {
                // Any exception from the disk check, the add or the save is caught below, so the
                // plate is dropped and only a warning is logged.
                using (var context = m_dbFactory())
                {
                    context.Value.ThrowIfDiskIsFull();
                    context.Value.Plates.Add(plateEnvelope.Plate);
                    context.Value.SaveChanges();
                }
            }
            catch (Exception e)
            {
                Log.LogWarning(MessageManagerCategory,
                                string.Format("Plate with ID {0} cannot be saved in database. See exception for details", plateEnvelope.Plate.Id), e);
            }
         }

        /// <summary>
        /// Returns the number of bytes freed by deleting the database file, measured as file size
        /// before minus file size after.
        /// </summary>
        public ulong Clean()
        {
            // Counted before deletion because nothing is left to count afterwards; the whole count
            // is reported as deleted.
            int   numberOfPlatesBeforeDelete = NumberOfStoredPlates();
            ulong dbFileSizeBeforeDelete     = GetDatabaseSize();
            DeletePlates();
            ulong dbFileSizeAfterDelete      = GetDatabaseSize();
            // Example: 5,000,000 bytes before and 0 after gives 5,000,000; if the size after is
            // not smaller, the result is 0 instead of wrapping around as an unsigned subtraction
            // would.
            ulong totalDeletedSize = dbFileSizeBeforeDelete > dbFileSizeAfterDelete ? dbFileSizeBeforeDelete - dbFileSizeAfterDelete : 0;

            if (totalDeletedSize > 0)
            {
                // Counts of 0 or 1 use the singular word, e.g. "Deleted 1 plate".
                Log.LogInformation(MessageManagerCategory, $"Deleted {numberOfPlatesBeforeDelete}{(numberOfPlatesBeforeDelete <= 1 ? " plate" : " plates")} from the store and forward database.");
            }

            return totalDeletedSize;
        }

        /// <summary>
        /// Returns true only when exactly one matching row was found and removed. A missing row,
        /// the deleting flag or any exception gives false, including SingleOrDefault throwing when
        /// more than one row matches.
        /// </summary>
        public bool DeletePlateById(Guid id)
        {
            if (m_isDeleting)
            {
                return false;
            }

            try
            {
                using (var context = m_dbFactory())
                {
                    var dbPlate = context.Value.Plates.SingleOrDefault(t => t.Id == id);
                    if (dbPlate != null)
                    {
                        context.Value.Plates.Remove(dbPlate);
                        context.Value.SaveChanges();
                    }
                    else
                    {
                        Log.LogInformation(MessageManagerCategory, string.Format("Plate id {0} coult not be deleted because it was not found in the DB.", id));
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(MessageManagerCategory, String.Format(CultureInfo.InvariantCulture, "Error deleting stored plate {0} from database", id), e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The caller narrows the plate set, for example q =&gt; q.Where(p =&gt; p.TimeStamp &lt;
        /// cutoff), and every row it yields is removed in a single SaveChanges.
        /// </summary>
        public bool DeletePlates(Func<IQueryable<Plate>, IQueryable<Plate>> query)
        {
            if (m_isDeleting)
            {
                return false;
            }

            try
            {
                using (var context = m_dbFactory())
                {
                    // The query is composed on this context's set, so the matching rows are loaded
                    // from the database when RemoveRange enumerates them.
                    var dbPlates = query.Invoke(context.Value.Plates.AsQueryable());
                    context.Value.Plates.RemoveRange(dbPlates);

                    context.Value.SaveChanges();
                }
            }
            catch (Exception e)
            {
                Log.LogError(MessageManagerCategory, "Error deleting stored plates from database", e);
                return false;
            }

            return true;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns 0 both while deleting and on failure, so a zero result does not tell an empty
        /// file from an unreadable one.
        /// </summary>
        public ulong GetDatabaseSize()
        {
            ulong sizeOnDisk = 0;

            if (m_isDeleting)
            {
                return sizeOnDisk;
            }

            try
            {
                lock (m_dbFileLock)
                {
                    // The path is read from the connection only when nothing is cached, and
                    // DeletePlates clears it after removing the file.
                    if (string.IsNullOrEmpty(s_databasePath))
                    {
                        using (var context = m_dbFactory())
                        {
                            // Try to get dbName from context
                            s_databasePath = context.Value.Database.GetDbConnection().DataSource;
                        }
                    }

                    var fi = new FileInfo(s_databasePath);
                    // A negative length is clamped to 0 before the cast, since casting it to ulong
                    // would yield a huge value.
                    sizeOnDisk = (ulong)(fi.Length < 0 ? 0 : fi.Length);
                }
            }
            catch (Exception e)
            {
                Log.LogError(MessageManagerCategory, "Unable to get the database size.", e);
            }

            return sizeOnDisk;
        }

        /// <summary>
        /// 140 × 1000 × 1000 × 1000 = 140,000,000,000 bytes, computed in long arithmetic so it
        /// cannot overflow int, and independent of the real disk.
        /// </summary>
        public ulong GetMaxDatabaseSize() { return 140L * 1000 * 1000 * 1000; }

        public IEnumerable<Plate> GetPlates(Func<IQueryable<Plate>, IEnumerable<Plate>> query)
        {
            if (!m_isDeleting)
            {
                try
                {
                    using (var context = m_dbFactory())
                    {
                        var dbPlate = context.Value.Plates.Include(t => t.PlateAnalytics).AsQueryable();
                        // ToList runs the query while the context is still open; a lazily
                        // enumerated result would fail once the using block disposes the context.
                        var plates  = query.Invoke(dbPlate).ToList();

                        return plates;
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(MessageManagerCategory, "Error getting plates from database. Database is full and no more records will be inserted.", e);
                }
            }

            return new List<Plate>();
        }

        /// <summary>
        /// Selects up to <paramref name="numberOfPlates"/> plates from the store and forward database, taking the plates flagged
        /// to be forwarded first before the other ones.
        /// </summary>
        /// <param name="numberOfPlates">Number of plates to be selected</param>
        /// <returns></returns>
        public IEnumerable<Plate> GetPlates(int numberOfPlates)
        {
            if (!m_isDeleting)
            {
                try
                {
                    using (var context = m_dbFactory())
                    {
                        var plates = context.Value.Plates
                                            .Where(p => p.ForwardFirst)
                                            .OrderBy(t => t.TimeStamp)
                                            .Take(numberOfPlates)
                                            .Include(a => a.PlateAnalytics)
                                            .ToList();

                        // Example: asking for 10 plates when 4 are flagged takes the 6 oldest
                        // unflagged plates to fill the rest.
                        if (plates.Count < numberOfPlates)
                        {
                            plates.AddRange(context.Value.Plates
                                                   .Where(p => !p.ForwardFirst)
                                                   .OrderBy(t => t.TimeStamp)
                                                   .Take(numberOfPlates - plates.Count)
                                                   .Include(a => a.PlateAnalytics)
                                                   .ToList());
                        }

                        // Each plate's stored values are re-read from the database before the list
                        // is returned.
                        foreach(Plate plate in plates)
                            context.Value.Entry(plate).Reload();

                        return plates;
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(MessageManagerCategory, "Error getting plates from database. Database is full and no more records will be inserted.", e);
                }
            }

            return new List<Plate>();
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Returns 0 while deleting or when the count fails, the same result as an empty table.
        /// </summary>
        public int NumberOfStoredPlates()
        {
            var numberOfPlates = 0;

            if (!m_isDeleting)
            {
                try
                {
                    using (var context = m_dbFactory())
                    {
                        return context.Value.Plates.AsNoTracking().Count();
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(MessageManagerCategory, "Error reading number stored plates from database", e);
                }
            }

            return numberOfPlates;
        }

        public void UpdateForwardFirst(IEnumerable<Guid> readIds)
        {
            if (m_isDeleting)
            {
                return;
            }

            try
            {
                using (var context = m_dbFactory())
                {
                    // Loads the plates whose Id is in readIds and flags them, so GetPlates(int)
                    // returns them ahead of the others; Wait blocks until all are updated, so
                    // SaveChanges sees every change. An empty readIds changes nothing.
                    context.Value.Plates
                                 .Where(t => readIds.Contains(t.Id))
                                 .ForEachAsync(c => c.ForwardFirst = true)
                                 .Wait();

                    context.Value.SaveChanges();
                }
            }
            catch (Exception e)
            {
                Log.LogError(MessageManagerCategory, "A problem occured while updating reads after hit test response", e);
            }
        }
        
        /// <summary>
        /// Deletes the database file, retrying while the file is still held open, and always clears
        /// the flag before returning.
        /// </summary>
        private void DeletePlates()
        {
            if (m_isDeleting)
            {
                return;
            }

            // Set before the first attempt so that calls arriving during the retries return early.
            m_isDeleting = true;

            bool isSuccessDelete = false;
            int iTry            = 0;

            while (!isSuccessDelete)
            {
                //Sometimes after DbContext has been disposed of the connection is not released in time and delete fails because the file is locked (on disposed via the using statement). Wait until we can
                try
                {
                    lock (m_dbFileLock)
                    {
                        // With no cached path nothing is deleted, yet the attempt still counts as
                        // a success.
                        if (!string.IsNullOrEmpty(s_databasePath))
                        {
                            File.Delete(s_databasePath);
                            s_databasePath = null;
                        }

                        isSuccessDelete = true;
                    }
                }
                catch (Exception e)
                {
                    // Failures 1 to 10 each raise iTry and wait one second; the 11th failure gives
                    // up, so there are at most 11 attempts over roughly ten seconds.
                    if (iTry >= 10)
                    {
                        Log.LogWarning(MessageManagerCategory, "Exceeded timeout to delete the store and forward database, aborting.", null);
                        m_isDeleting = false;
                        return;
                    }

                    iTry++;
                    Log.LogError(MessageManagerCategory, $"Error deleting stored plates from database, attempt number {iTry}", e);
                    Thread.Sleep(1000);
                }
            }

            m_isDeleting = false;
        }
    }
}
