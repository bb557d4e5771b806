/*
 * Keeps a set of LicensePlate objects, created up front, that callers borrow by copying a source
 * plate into a free one and later hand back for reuse. One lock guards both the free queue and the
 * size field. RequestPooledLicensePlate dequeues under that lock but runs Copy after releasing it.
 * When every plate is out, a request returns null instead of allocating a new plate.
 */
using System.Collections.Generic;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
    public class LicensePlatePool : System.IDisposable
    {
        private readonly Queue<LicensePlate> m_freeLicensePlates;

        private readonly object m_poolLock = new object();
        private int m_currentSize;

        public int CurrentSize
        {
            get
            {
                lock (m_poolLock)
                    return m_currentSize;
            }
            private set
            {
                lock (m_poolLock)
                    m_currentSize = value;
            }
        }

        public LicensePlatePool(int poolSize)
        {
            m_freeLicensePlates = new Queue<LicensePlate>(poolSize);

            for (var i = 0; i < poolSize; i++)
            {
                var newImage = new LicensePlate("AnalyticPool", "AnalyticPool");
                m_freeLicensePlates.Enqueue(newImage);
            }

            // CurrentSize records only the starting count; borrowing and returning plates leave it
            // unchanged.
            CurrentSize = poolSize;
        }

        public void Dispose()
        {
            foreach (var image in m_freeLicensePlates)
                image.Dispose();

            m_freeLicensePlates.Clear();
        }

        public void RelinquishPooledImage(LicensePlate pooledLicensePlate)
        {
            lock (m_poolLock)
                m_freeLicensePlates.Enqueue(pooledLicensePlate);
        }

        public LicensePlate RequestPooledLicensePlate(LicensePlate licensePlate)
        {
            LicensePlate copy;

            lock (m_poolLock)
            {
                if (m_freeLicensePlates.Count == 0)
                    return null;

                copy = m_freeLicensePlates.Dequeue();
            }

            // Copy runs outside the lock, so other threads can borrow or return plates while this
            // one fills its borrowed instance.
            copy.Copy(licensePlate);

            return copy;
        }
    }
}
