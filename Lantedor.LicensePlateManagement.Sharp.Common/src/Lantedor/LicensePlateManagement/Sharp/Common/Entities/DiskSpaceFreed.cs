/*
 * Reports the outcome of freeing disk space: whether any was freed, how many bytes were reclaimed
 * and how many remain at the target location. The values are set once in the constructor, and the
 * setters are private, so an instance does not change after it is built.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    /// <summary>
    /// Represents the amount of disk space that was freed for the purposes of creating a database.
    /// </summary>
    public sealed class DiskSpaceFreed
    {
        /// <summary>
        /// Byte counts are long, so sizes above 2 GB fit without overflow.
        /// </summary>
        private long m_reclaimedSize;
        private long m_size;
        private bool m_succeeded;

        /// <summary>
        /// Returns the amount of disk space reclaimed, in bytes.
        /// </summary>
        public long ReclaimedSize
        {
            get { return m_reclaimedSize; }
            private set { m_reclaimedSize = value; }
        }

        /// <summary>
        /// Returns the size, in bytes remaining at the location where the database would be saved.
        /// </summary>
        public long Size
        {
            get { return m_size; }
            private set { m_size = value; }
        }

        /// <summary>
        /// Returns an indication of whether some disk space was freed.
        /// </summary>
        public bool Succeeded
        {
            get { return m_succeeded; }
            private set { m_succeeded = value; }
        }

        /// <summary>
        /// Initializes the new instance of the <see cref="DiskSpaceFreed"/> class with the specified attributes.
        /// </summary>
        /// <param name="succeeded">Whether some disk space was freed.</param>
        /// <param name="reclaimedSize">The amount of disk space reclaimed, in bytes.</param>
        /// <param name="size">The amount of disk space remaining at the location where the database would be saved, in bytes.</param>
        public DiskSpaceFreed(bool succeeded, long reclaimedSize, long size)
        {
            // The constructor writes the backing fields directly; for example, new
            // DiskSpaceFreed(true, 1048576, 5000000) reports 1048576 bytes reclaimed and 5000000
            // bytes still free.
            m_succeeded = succeeded;
            m_reclaimedSize = reclaimedSize;
            m_size = size;
        }
    }
}
