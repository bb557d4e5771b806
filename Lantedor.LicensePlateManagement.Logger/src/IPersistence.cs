/*
 * Declares the contract for a log store: inserting entries, querying them with SearchCriteria,
 * reading and updating sources, deleting entries, and housekeeping by date and space used. It
 * extends IDisposable, so whoever owns an implementation must dispose it.
 */
using System;
using System.Collections.Generic;

namespace Lantedor.LicensePlateManagement.Logger
{
    public interface IPersistence : IDisposable
    {
        string LogDir { get; set; }
        string FilePath { get; }
        void CleanUp(DateTime dateTime);
        long GetSpaceTaken();

        void ResetPersistence();

        ulong DeleteAllEntries();

        IEnumerable<Source> GetSources();
        void Insert(LogEntry entry);
        IEnumerable<LogEntry> Select(SearchCriteria searchCriteria);
        void UpdateSources(IEnumerable<Source> sources);
    }
}
