namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;

    /// <summary>
    /// Open and closes the database connection
    /// </summary>
    public interface IStorageManager : IDisposable
    {
        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether the storage has been activated for this manager.
        /// </summary>
        bool StorageActivated { get; }

        #endregion Public Properties

        #region Public Methods and Operators

        /// <summary>
        /// Activates the storage for this manager.
        /// </summary>
        /// <returns>A value indicating whether the storage has been activated for this manager.</returns>
        bool ActivateStorage();

        /// <summary>
        /// Returns the total count of plates present in the storage without any filtering.\
        /// </summary>
        /// <returns>Returns the amount of plates present in the storage.</returns>
        int TotalCount();

        /// <summary>
        /// Deletes the plates present in the current database.
        /// </summary>
        /// <param name="query">A query on which to filter the plates to delete. Passing null means deleting all the plates of the database.</param>
        /// <returns>A value indicating if the operation have been successful.</returns>
        bool Delete(Func<IQueryable<Plate>, IQueryable<Plate>> query);

        /// <summary>
        /// Returns all the plates that match the specified query. If no query is specified, all the plates are returned.
        /// </summary>
        /// <param name="query">The query by which the plates should be filtered.</param>
        /// <returns>An enumerable collection of plates that are in the current database and match the specified query.</returns>
        IEnumerable<object> Plates(Func<IQueryable<Plate>, IEnumerable<object>> query);

        /// <summary>
        /// Stops the storage for this manager.
        /// </summary>
        void StopStorage();

        /// <summary>
        /// Deletes the database file.
        /// </summary>
        /// <returns>A value indicating if the operation have been successful.</returns>
        bool Delete();

        #endregion Public Methods and Operators
    }
}
