/*
 * Local plate database: ActivateStorage switches storage on, StorageActivated reports it, and
 * StopStorage switches it off. Queries are passed as functions over IQueryable<Plate>, so callers
 * compose filters such as q => q.Where(p => ...) instead of receiving a list. Plates lets that
 * function end in any IEnumerable<Plate>.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;

namespace Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi
{
    /// <summary>
    /// Storage Manager interface.
    /// </summary>
    public interface IStorageManager : IDisposable
    {
        bool StorageActivated { get; }

        /// <summary>
        /// Enables storage and instantiates the underlying IStorageService being used.
        /// </summary>
        bool ActivateStorage();

        /// <summary>
        /// Script-bridge method that allows us to know the total count of plates available in the database.
        /// </summary>
        /// <returns>Count of plates available in the database.</returns>
        int TotalCount();

        /// <summary>
        /// Delete the entire database
        /// </summary>
        bool Delete();

        /// <summary>
        /// Delete plates based on a query.
        /// </summary>
        bool Delete(Func<IQueryable<Plate>, IQueryable<Plate>> query);

        /// <summary>
        /// Script-bridge retrieve query
        /// </summary>
        /// <param name="query">LINQ query.</param>
        /// <returns>List of plates matching the query.</returns>
        IEnumerable<Plate> Plates(Func<IQueryable<Plate>, IEnumerable<Plate>> query);

        /// <summary>
        /// Stops storage and closes underlying IStorageService.
        /// </summary>
        void StopStorage();
    }
}
