using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models;
using Lantedor.LicensePlateManagement.Sharp.Common.Models;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Controllers;
using Lantedor.LicensePlateManagement.PlateReader.Api.DaldeNia.Controllers;
using Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Controllers;
using Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Models;
using QualaZo.Common.Objects.PlateReader.Interface;


namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Hosting
{
    /// <summary>
    /// WebApiDependencyResolver class.
    /// Class that handle how objects are resolved when used.
    /// </summary>
    internal class WebApiDependencyResolver : IDependencyResolver
    {
        #region Public Methods

        /// <summary>
        /// Constructor for WebApiDependencyResolver.
        /// This partcular constructor is used for the self host/IIS.
        /// </summary>
        /// <param name="plateReaderManager">The main plate reader controller.</param>
        /// <param name="imageFeedSubscriptionManager">The media converter used for image feed.</param>
        /// <param name="performancePerformanceWatcher">The cpu performance watcher.</param>
        /// <param name="lastActivitiesWatcher">The plate/Image watcher.</param>
        /// <param name="storageManager">The storage manager.</param>
        /// <param name="webUpdater">The updater.</param>
        /// <param name="readStreamersManager">The read streamers manager.</param>
        public WebApiDependencyResolver(IPlateReaderManager plateReaderManager, IImageFeedSubscriptionManager imageFeedSubscriptionManager, IPerformanceWatcher performancePerformanceWatcher, ILastActivitiesWatcher lastActivitiesWatcher, IStorageManager storageManager, IWebUpdater webUpdater, IReadStreamersManager readStreamersManager)
        {
            // The dependencies are captured once, so controllers built later keep getting these
            // same instances even if the settings that supplied them are rebuilt afterwards.
            m_plateReaderManager = plateReaderManager;
            m_feedSubscriptionManager = imageFeedSubscriptionManager;
            m_performanceWatcher = performancePerformanceWatcher;
            m_lastActivitiesWatcher = lastActivitiesWatcher;
            m_storageManager = storageManager;
            m_webUpdater = webUpdater;
            m_readStreamersManager = readStreamersManager;
        }

        /// <summary>
        /// Dispose, will do nothing.
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary>
        /// Start a scope, so the resolver is inject for each call.
        /// </summary>
        /// <returns></returns>
        public IDependencyScope BeginScope()
        {
            // Returning this means every request scope shares the resolver; disposing the scope
            // calls the empty Dispose, so the held managers outlive each request.
            return this;
        }

        /// <summary>
        /// GetService will specify how an object is created
        /// </summary>
        /// <param name="serviceType">The type of object that is need to be instanciate.</param>
        /// <returns>The service instance or null.</returns>
        public object GetService(Type serviceType)
        {
            // Each request gets a new controller wired to the shared managers. A new controller
            // type must be added here or it falls through to null.
            if (serviceType == typeof(ConfigurationController))
            {
                return new ConfigurationController(m_plateReaderManager);
            }
            else if (serviceType == typeof(ResourcesController))
            {
                // Only the certificate manager is passed, not the whole plate reader manager, so
                // this reads CertificateManager at the moment the controller is built.
                return new ResourcesController(m_plateReaderManager.CertificateManager);
            }
            else if (serviceType == typeof(SharpController))
            {
                return new SharpController(m_plateReaderManager);
            }
            else if (serviceType == typeof(EventsController))
            {
                return new EventsController(m_plateReaderManager);
            }
            else if (serviceType == typeof(IdentifyController))
            {
                return new IdentifyController(m_plateReaderManager);
            }
            else if (serviceType == typeof(ImageFeedController))
            {
                return new ImageFeedController(m_feedSubscriptionManager);
            }
            else if (serviceType == typeof(MjpegVideoController))
            {
                return new MjpegVideoController(m_plateReaderManager);
            }
            else if (serviceType == typeof(ParamController))
            {
                return new ParamController(m_plateReaderManager);
            }
            else if (serviceType == typeof(PerformanceController))
            {
                return new PerformanceController(m_performanceWatcher);
            }
            else if (serviceType == typeof(LastActivitiesController))
            {
                return new LastActivitiesController(m_lastActivitiesWatcher);
            }
            else if (serviceType == typeof(ReadsController))
            {
                // Reads need both storage and the read streamers; passing either one as null would
                // only fail once the controller uses it.
                return new ReadsController(m_storageManager, m_readStreamersManager);
            }
            else if (serviceType == typeof(TriggerReadsController))
            {
                return new TriggerReadsController(m_plateReaderManager);
            }
            else if (serviceType == typeof(RebootController))
            {
                return new RebootController(m_plateReaderManager);
            }
            else if (serviceType == typeof(WebUpdaterController))
            {
                return new WebUpdaterController(m_webUpdater);
            }
            else if (serviceType == typeof(DiskManagementController))
            {
                return new DiskManagementController(m_plateReaderManager);
            }

            // Null tells Web API that this resolver does not provide the type, so it falls back to
            // its own activation for that type, including its built-in services.
            return null;
        }

        /// <summary>
        /// GetServices, always returns an empty list.
        /// </summary>
        /// <param name="serviceType">The type of object that is need to be instanciate.</param>
        /// <returns>An empty list of objects.</returns>
        public IEnumerable<object> GetServices(Type serviceType)
        {
            // An empty list, not null, means no extra registrations, so Web API keeps its defaults
            // for multi-instance services.
            return new List<object>();
        }

        #endregion

        #region Private Members

        private readonly IPlateReaderManager m_plateReaderManager;
        private readonly IImageFeedSubscriptionManager m_feedSubscriptionManager;
        private readonly IPerformanceWatcher m_performanceWatcher;
        private readonly ILastActivitiesWatcher m_lastActivitiesWatcher;
        private readonly IStorageManager m_storageManager;
        private readonly IWebUpdater m_webUpdater;
        private readonly IReadStreamersManager m_readStreamersManager;

        #endregion
    }
}
