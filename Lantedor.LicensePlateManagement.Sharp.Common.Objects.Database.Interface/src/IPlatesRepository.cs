/*
 * Declares the storage contract for plates: adding envelopes, querying and deleting through
 * caller-supplied query functions, reporting sizes and counts, and releasing resources through
 * IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface
{
    public interface IPlatesRepository : IDisposable
    {
        void AddPlate(IPlateEnvelope plateEnvelope);
        ulong Clean();
        bool DeletePlateById(Guid id);
        /// <summary>
        /// The caller passes a function that narrows the repository's IQueryable&lt;Plate&gt; and
        /// returns the resulting query.
        /// </summary>
        bool DeletePlates(Func<IQueryable<Plate>, IQueryable<Plate>> query);
        ulong GetDatabaseSize();
        ulong GetMaxDatabaseSize();
        IEnumerable<Plate> GetPlates(int numberOfPlates);
        IEnumerable<Plate> GetPlates(Func<IQueryable<Plate>, IEnumerable<Plate>> query);
        void Initialize();
        int NumberOfStoredPlates();
        void UpdateForwardFirst(IEnumerable<Guid> readIds);
    }
}
