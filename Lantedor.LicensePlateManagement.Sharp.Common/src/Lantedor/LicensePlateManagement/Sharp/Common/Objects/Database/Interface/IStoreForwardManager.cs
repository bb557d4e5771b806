/*
 * Contract for store-and-forward plate storage: plates go in one at a time, come back in batches
 * of a requested count, and are queried or deleted through a caller-supplied LINQ delegate. Size
 * and count getters let callers compare current usage with the maximum.
 */
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface
{
    public interface IStoreForwardManager
    {
        ulong Clean();

        bool DeletePlates(Func<IQueryable<Plate>, IQueryable<Plate>> query);

        bool DeletePlateById(Guid id);

        ulong GetDatabaseSize();

        ulong GetMaxDatabaseSize();

        int NumberOfStoredPlates();

        IEnumerable<Plate> Plates(Func<IQueryable<Plate>, IEnumerable<Plate>> query);

        List<IStorageLicensePlate> ReadXStoredPlates(int numberOfPlates);

        void StorePlate(IStorageLicensePlate plate);
    }
}
