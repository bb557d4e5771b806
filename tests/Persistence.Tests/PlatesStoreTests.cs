using System;
using System.IO;
using System.Linq;
using Autofac;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Microsoft.EntityFrameworkCore;
using Sharp.Infrastructure.Persistence;
using Sharp.Infrastructure.Persistence.DbContextOptionsExtension;
using Xunit;

namespace Persistence.Tests
{
    // The plates store and forward as the plate reader's container builds it (PlateReader's ContainerConfiguration):
    // a PlatesContext on a SQLite file, EnsureCreated, and the PlatesRepository that owns one context per call.
    public class PlatesStoreTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "PlatesStoreTests", Guid.NewGuid().ToString("N"));
        private readonly IContainer m_container;

        private bool m_diskRefused;

        public PlatesStoreTests()
        {
            Directory.CreateDirectory(m_folder);
            var path = Path.Combine(m_folder, "StoreAndForward.db");
            var builder = new ContainerBuilder();
            builder.Register<PlatesContext>(c =>
            {
                var options = new DbContextOptionsBuilder<PlatesContext>().UseSqlite($"Data Source={path}", null)
                                                                          .UseDiskVerificationReplacement(() => m_diskRefused).Options;
                var context = new PlatesContext(options);
                context.Database.EnsureCreated();
                return context;
            });
            builder.RegisterType<PlatesRepository>().As<IPlatesRepository>().SingleInstance();
            m_container = builder.Build();
        }

        public void Dispose()
        {
            m_container.Dispose();
            try { Directory.Delete(m_folder, true); } catch (IOException) { }
        }

        [Fact]
        public void SavedReadsAreForwardedFirstWhenFlaggedAndCleanedWithTheFile()
        {
            var repository = m_container.Resolve<IPlatesRepository>();
            var first = Store(repository, "ABC123", DateTime.Now.AddMinutes(-2));
            var second = Store(repository, "XYZ789", DateTime.Now.AddMinutes(-1));

            Assert.Equal(2, repository.NumberOfStoredPlates());
            Assert.Equal(new[] { "ABC123", "XYZ789" }, repository.GetPlates(q => q.OrderBy(p => p.TimeStamp)).Select(p => p.PlateRead));

            // A hit on the newer read: it is forwarded before the older one.
            repository.UpdateForwardFirst(new[] { second });
            Assert.Equal(new[] { second, first }, repository.GetPlates(2).Select(p => p.Id));
            Assert.Equal(new[] { second }, repository.GetPlates(1).Select(p => p.Id));

            Assert.True(repository.DeletePlateById(first));
            Assert.Equal(1, repository.NumberOfStoredPlates());

            // Cleaning deletes the database file: the reads are gone and the store starts anew.
            Assert.True(repository.GetDatabaseSize() > 0);
            Assert.True(repository.Clean() > 0);
            Assert.Equal(0, repository.NumberOfStoredPlates());
        }

        [Fact]
        public void ReadIsNotSavedWhenTheDiskVerificationRefuses()
        {
            var repository = m_container.Resolve<IPlatesRepository>();
            m_diskRefused = true;
            Store(repository, "ABC123", DateTime.Now);
            m_diskRefused = false;
            Store(repository, "XYZ789", DateTime.Now);

            Assert.Equal(new[] { "XYZ789" }, repository.GetPlates(q => q).Select(p => p.PlateRead));
        }

        [Fact]
        public void TheOldestReadsAreForwardedWhenMoreAreStoredThanAsked()
        {
            var repository = m_container.Resolve<IPlatesRepository>();
            Store(repository, "NEW333", DateTime.Now);
            var oldest = Store(repository, "OLD111", DateTime.Now.AddMinutes(-2));
            var older = Store(repository, "OLD222", DateTime.Now.AddMinutes(-1));

            Assert.Equal(new[] { oldest, older }, repository.GetPlates(2).Select(p => p.Id));
        }

        private static Guid Store(IPlatesRepository repository, string read, DateTime timeStamp)
        {
            var plate = new Plate { Id = Guid.NewGuid(), PlateRead = read, TimeStamp = timeStamp, PlateImage = new byte[100000], PlateImageSize = 100000 };
            repository.AddPlate(new Envelope(plate));
            return plate.Id;
        }

        private sealed class Envelope : IPlateEnvelope
        {
            public Envelope(Plate plate) { Plate = plate; }
            public Plate Plate { get; }
            public void StartUse() { }
            public void EndUse() { }
        }
    }
}
