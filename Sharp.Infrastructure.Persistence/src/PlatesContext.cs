/*
 * PlatesContext is the EF Core context for Plate records, and it offers a disk-space check. Its
 * constructor reads two optional options extensions: an ignore marker that turns the check off,
 * and a replacement callback that is consulted first. Otherwise ThrowIfDiskIsFull finds the drive
 * that holds the connection's data source. It throws when free space is under five percent or the
 * drive cannot be read.
 */
using System;
using System.IO;
using System.Linq;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Microsoft.EntityFrameworkCore;
using Sharp.Infrastructure.Persistence.DbContextOptionsExtension;

namespace Sharp.Infrastructure.Persistence
{
    // Uses EF code-first.
    public class PlatesContext : DbContext
    {
        private readonly bool           IgnoreFullDisk;
        private readonly ReturnBool     DiskVerification;

        public DbSet<Plate> Plates { get; set; }

        /// <summary>
        /// The extensions are looked up once here, so each context instance keeps the same check
        /// behaviour for its whole lifetime.
        /// </summary>
        public PlatesContext(DbContextOptions<PlatesContext> options) : base(options)
        {
            if (options.FindExtension<DiskVerificationIgnored>() != null)
            {
                IgnoreFullDisk = true;
            }

            if (options.FindExtension<DiskVerificationReplacement>() != null)
            {
                DiskVerification = options.FindExtension<DiskVerificationReplacement>().DiskVerification;
            }
        }

        public void ThrowIfDiskIsFull()
        {
            // The ignore marker wins even when a replacement callback is also configured.
            if (IgnoreFullDisk)
            {
                return;
            }

            // A true result from the callback throws at once; false falls through to the drive
            // check rather than skipping it.
            if (DiskVerification != null && DiskVerification())
            {
                throw new Exception("Custom Disk verification was refused");
            }

            // A relative store path (set in the program's settings) has its drive in the full path.
            string drivename = Path.GetPathRoot(Path.GetFullPath(Database.GetDbConnection().DataSource));
            GetDriveInfo(drivename, out System.IO.DriveInfo driveInfo);

            if (driveInfo != null)
            {
                // Throw if disk is almost full
                if (driveInfo.AvailableFreeSpace / (double)driveInfo.TotalSize < 0.05)
                {
                    throw new System.Exception("Storage disk has less than 5% space left");
                }

                return; // no exception thrown, drive is good
            }

            // This is reached when no drive's name equals the path root, or when querying the
            // drive raised IOException.
            throw new System.Exception("Could not retrieve storage disk space.");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Plate>()
                        .HasKey(p => p.Id);

            // Defines a relationship where PlateAnalytics entity includes a reference to the Plate entity using
            // its PlateId as the foreign key
            modelBuilder.Entity<Plate>()
                        .HasMany(d => d.PlateAnalytics)
                        .WithOne(p => p.Plate)
                        .IsRequired()
                        .HasForeignKey(t => t.PlateId);

            base.OnModelCreating(modelBuilder);
        }

        /// <summary>
        /// Finds the drive whose Name exactly equals driveName. Sizes are read only for fixed
        /// drives and stay zero otherwise, but the out value is still the matched drive.
        /// </summary>
        private MemoryStruct GetDriveInfo(string driveName, out DriveInfo driveInfo)
        {
            long   total     = 0;
            long   freeSpace = 0;
            string logicalDriveName = string.Empty;
            driveInfo = DriveInfo.GetDrives().FirstOrDefault(t => t.Name == driveName);

            if (driveInfo != null)
            {
                try
                {
                    logicalDriveName = driveInfo.Name;

                    if (driveInfo.DriveType == DriveType.Fixed)
                    {
                        total     = driveInfo.TotalSize;
                        freeSpace = driveInfo.TotalFreeSpace;
                    }
                }
                catch (IOException)
                {
                    // Clearing the out value makes ThrowIfDiskIsFull treat the drive as unreadable
                    // and throw.
                    driveInfo = null;
                }

                return new MemoryStruct
                {
                    Name       = logicalDriveName,
                    TotalSpace = total,
                    FreeSpace  = freeSpace
                };
            }

            return null;
        }
    }
}
