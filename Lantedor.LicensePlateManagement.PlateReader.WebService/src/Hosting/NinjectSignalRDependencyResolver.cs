using System.Collections.Generic;
using System.Linq;
using System;
using Microsoft.AspNet.SignalR;
using Ninject;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Hosting
{
    /// <summary>
    /// Class that wraps the Ninject kernel around the SignalR dependency resolver
    /// </summary>
    internal class NinjectSignalRDependencyResolver : DefaultDependencyResolver
    {
        #region Public Methods

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="kernel"></param>
        public NinjectSignalRDependencyResolver(IKernel kernel)
        {
            // The kernel is owned from here on: disposing this resolver disposes the kernel too.
            m_kernel = kernel;
        }

        #endregion

        #region DefaultDependencyResolver overrides

        /// <summary>
        /// Dispose DependencyResolver
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The guard makes repeated Dispose calls harmless, so the kernel is disposed at most
            // once.
            if (m_disposed)
            {
                return;
            }

            // The kernel is only disposed on an explicit Dispose, not from a finalizer path. The
            // base class's own Dispose is called afterwards.
            if (disposing && m_kernel != null)
            {
                m_kernel.Dispose();
            }

            base.Dispose(disposing);

            m_disposed = true;
        }

        /// <summary>
        /// Get service from Ninject kernel. Use default if there's none registered.
        /// </summary>
        /// <param name="serviceType">Service type to be resolved</param>
        /// <returns>Service specified for type</returns>
        public override object GetService(Type serviceType)
        {
            // TryGet returns null instead of throwing for unbound types, which lets SignalR's
            // built-in services resolve through the default resolver.
            return m_kernel.TryGet(serviceType) ?? base.GetService(serviceType);
        }

        /// <summary>
        /// Get service list from Ninject kernel and the default self-host signalR dependency resolver.
        /// </summary>
        /// <param name="serviceType">The base service type to be resolved</param>
        /// <returns>Combined list of services from the Ninject kernel and the default resolver</returns>
        public override IEnumerable<object> GetServices(Type serviceType)
        {
            // Kernel bindings come first, then the defaults, so both sets are returned and nothing
            // is overridden.
            return m_kernel.GetAll(serviceType).Concat(base.GetServices(serviceType));
        }

        #endregion

        #region Private Members

        private readonly IKernel m_kernel;
        private bool m_disposed;

        #endregion
    }
}
