/*
 * Holds the service objects that a self-hosted plate reader web service uses, and builds all but
 * one of them around a single plate reader manager. Assigning PlateReaderManager takes a lock,
 * disposes the six dependent managers and watchers, and, when the new value is not null, builds
 * fresh ones from it. The web updater is set separately or created on first read. Validate reports
 * whether every service is present and takes the same lock, so it never sees a partly rebuilt set.
 */
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models;
using Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Models;
using Lantedor.LicensePlateManagement.PlateReader.WebService.Models;
using Lantedor.LicensePlateManagement.Sharp.Common;
using Lantedor.LicensePlateManagement.Sharp.Common.Models;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Configuration
{
    /// <summary>
    /// SelfHostSettings class.
    /// This class specify what feature are used when SelfHost is used.
    /// </summary>
    internal sealed class SelfHostSettings
    {
        #region Public Members

        /// <summary>
        /// Getter only, the ImageFeedSubscription
        /// </summary>
        public IImageFeedSubscriptionManager ImageFeedSubscriptionManager { get; private set; }

        /// <summary>
        /// Getter only, the IoWatcher manager.
        /// </summary>
        public IIoWatcher IoWatcher { get; private set; }

        /// <summary>
        /// Getter only, the history manager.
        /// </summary>
        public ILastActivitiesWatcher LastActivitiesWatcher { get; private set; }

        /// <summary>
        /// Getter only, the PerformanceWatcher class.
        /// </summary>
        public IPerformanceWatcher PerformanceWatcher { get; private set; }

        /// <summary>
        /// The PlateReaderManager.
        /// </summary>
        public IPlateReaderManager PlateReaderManager
        {
            get
            {
                return m_plateReaderManager;
            }
            
            set
            {
                // The lock makes the dispose-and-rebuild sequence a single step with respect to
                // Validate and to other assignments of this property.
                lock (m_lock)
                {
                    m_plateReaderManager = value;

                    // Each existing service was built on the previous manager, so it is disposed
                    // before being replaced.
                    if (ImageFeedSubscriptionManager != null)
                    {
                        ((ImageFeedSubscriptionManager)ImageFeedSubscriptionManager).Dispose();
                    }

                    if (StorageManager != null)
                    {
                        StorageManager.Dispose();
                    }

                    if(ReadStreamersManager != null)
                    {
                        ReadStreamersManager.Dispose();
                    }

                    if (PerformanceWatcher != null)
                    {
                        PerformanceWatcher.Dispose();
                    }

                    if (IoWatcher != null)
                    {
                        IoWatcher.Dispose();
                    }

                    if (LastActivitiesWatcher != null)
                    {
                        LastActivitiesWatcher.Dispose();
                    }

                    // With a null manager nothing is rebuilt, and Validate then returns false
                    // because PlateReaderManager is null.
                    if (m_plateReaderManager == null)
                    {
                        return;
                    }

                    // Every dependent service receives the same manager instance, so they all work
                    // against one reader.
                    ImageFeedSubscriptionManager = new ImageFeedSubscriptionManager(m_plateReaderManager);
                    StorageManager = new StorageManager(m_plateReaderManager);
                    PerformanceWatcher = new PerformanceWatcher(m_plateReaderManager);
                    IoWatcher = new IoWatcher(m_plateReaderManager);
                    LastActivitiesWatcher = new LastActivitiesWatcher(m_plateReaderManager);
                    ReadStreamersManager = new ReadStreamersManager(m_plateReaderManager);
                }
            }
        }

        /// <summary>
        /// Getter only, the ReadStreamersManager class.
        /// </summary>
        public IReadStreamersManager ReadStreamersManager { get; private set; }
        /// <summary>
        /// Getter only, the storage manager class.
        /// </summary>
        public IStorageManager StorageManager { get; private set; }

        /// <summary>
        /// The WebUpdater.
        /// </summary>
        public IWebUpdater WebUpdater
        {
            get 
            {
                // The first read with no updater set creates a WebUpdater and keeps it. Assigning
                // null makes the next read create a new one.
                return m_webUpdater ?? (m_webUpdater = new WebUpdater()); 
            }
            set { m_webUpdater = value; }
        }

        /// <summary>
        /// Validate, determines whether the settings are initialized.
        /// </summary>
        /// <returns></returns>
        public bool Validate()
        {
            lock (m_lock)
            {
                // Reading WebUpdater here creates the default updater when none was set, so that
                // clause is true whenever the getter completes.
                return ImageFeedSubscriptionManager != null &&
                PerformanceWatcher != null &&
                IoWatcher != null &&
                LastActivitiesWatcher != null &&                
                PlateReaderManager != null &&
                StorageManager != null &&
                WebUpdater != null &&
                ReadStreamersManager != null;
            }
        }
        #endregion

        #region Private Members
        private IPlateReaderManager m_plateReaderManager;
        private IWebUpdater m_webUpdater;
        /// <summary>
        /// Guards the manager swap and Validate. The WebUpdater property does not take this lock.
        /// </summary>
        private object m_lock = new object();
        #endregion
    }
}
