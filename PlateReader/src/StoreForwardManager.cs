using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QualaZo.Common.Objects.PlateReader.Interface;
using QualaZo.LPR.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// Store and forward of reads that could not be sent: each read is kept as a Plate row of the
    /// plates repository (Sharp.Infrastructure.Persistence, SQLite), its images as their (compressed) bytes
    /// and its custom fields as plate analytics, and comes back as a storage license plate marked
    /// FromStoreForward.
    /// </summary>
    public class StoreForwardManager : IStoreForwardManager
    {
        private readonly IPlatesRepository m_platesRepository;

        public StoreForwardManager(IPlatesRepository platesRepository)
        {
            m_platesRepository = platesRepository ?? throw new ArgumentNullException(nameof(platesRepository));
        }

        public ulong Clean() => m_platesRepository.Clean();

        public bool DeletePlates(Func<IQueryable<Plate>, IQueryable<Plate>> query) => m_platesRepository.DeletePlates(query);

        public bool DeletePlateById(Guid id) => m_platesRepository.DeletePlateById(id);

        public ulong GetDatabaseSize() => m_platesRepository.GetDatabaseSize();

        public ulong GetMaxDatabaseSize() => m_platesRepository.GetMaxDatabaseSize();

        public int NumberOfStoredPlates() => m_platesRepository.NumberOfStoredPlates();

        public IEnumerable<Plate> Plates(Func<IQueryable<Plate>, IEnumerable<Plate>> query) => m_platesRepository.GetPlates(query);

        public List<IStorageLicensePlate> ReadXStoredPlates(int numberOfPlates)
        {
            return m_platesRepository.GetPlates(numberOfPlates).Select(ToStorageLicensePlate).ToList();
        }

        public void StorePlate(IStorageLicensePlate plate)
        {
            if (plate == null)
            {
                throw new ArgumentNullException(nameof(plate));
            }

            var envelope = new PlateEnvelope(ToPlate(plate));
            envelope.StartUse();
            try
            {
                m_platesRepository.AddPlate(envelope);
            }
            finally
            {
                envelope.EndUse();
            }
        }

        private static Plate ToPlate(IStorageLicensePlate licensePlate)
        {
            var plate = new Plate
            {
                Id = licensePlate.Guid,
                PlateRead = licensePlate.LprRead,
                TimeStamp = licensePlate.TimeStamp,
                Latitude = licensePlate.LatitudeY,
                Longitude = licensePlate.LongitudeX,
                LprCameraName = licensePlate.LprCameraName,
                ContextCameraName = licensePlate.ContextCameraName,
                SourceUrl = licensePlate.SourceUrl,
                PlateImage = licensePlate.PlateImage?.Data,
                PlateImageSize = licensePlate.PlateImage?.Data?.Length ?? 0,
                ContextImage = licensePlate.ContextImage?.Data,
                ContextImageSize = licensePlate.ContextImage?.Data?.Length ?? 0,
                PlateAnalytics = new List<PlateAnalytics>()
            };

            if (licensePlate.CustomFieldsDictionary != null)
            {
                foreach (var pair in licensePlate.CustomFieldsDictionary)
                {
                    plate.PlateAnalytics.Add(new PlateAnalytics { Key = pair.Key, Value = pair.Value.Value, Score = pair.Value.Score, PlateId = plate.Id });
                }
            }

            return plate;
        }

        private static IStorageLicensePlate ToStorageLicensePlate(Plate plate)
        {
            var licensePlate = new StorageLicensePlate(plate.Id, plate.PlateRead, plate.TimeStamp)
            {
                LatitudeY = plate.Latitude,
                LongitudeX = plate.Longitude,
                LprCameraName = plate.LprCameraName,
                ContextCameraName = plate.ContextCameraName,
                SourceUrl = plate.SourceUrl,
                PlateImage = ToRawImage(plate.PlateImage),
                ContextImage = ToRawImage(plate.ContextImage),
                FromStoreForward = true,
                CustomFieldsDictionary = (plate.PlateAnalytics ?? new List<PlateAnalytics>())
                    .GroupBy(analytics => analytics.Key)
                    .ToDictionary(group => group.Key, group => new CustomField(group.Last().Value, group.Last().Score))
            };

            return licensePlate;
        }

        private static RawImage ToRawImage(byte[] data)
        {
            return data == null ? null : new RawImage { Data = data, Size = data.Length, IsCompressed = true };
        }

        /// <summary>
        /// The envelope the repository takes: it counts its users; nothing more is held.
        /// </summary>
        private sealed class PlateEnvelope : IPlateEnvelope
        {
            private int m_useCount;

            public PlateEnvelope(Plate plate)
            {
                Plate = plate;
            }

            public Plate Plate { get; }

            public void StartUse()
            {
                Interlocked.Increment(ref m_useCount);
            }

            public void EndUse()
            {
                Interlocked.Decrement(ref m_useCount);
            }
        }
    }
}
