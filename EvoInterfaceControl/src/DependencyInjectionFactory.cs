/*
 * Creates one each of the context-camera, LPR-camera and imager dependency injection factories and
 * exposes them together.
 */
using EvoInterfaceControl.ContextControl;
using EvoInterfaceControl.LprControl;

namespace EvoInterfaceControl
{
    internal class DependencyInjectionFactory
    {
        /// <summary>
        /// These fields are public and writable, so a caller can replace any factory after
        /// construction.
        /// </summary>
        public ContextCameraChannelDependencyInjectionFactory ContextCameraChannelDependencyInjectionFactory;
        public LprCameraChannelDependencyInjectionFactory LprCameraChannelDependencyInjectionFactory;
        public SharpEvoImagerDependencyInjectionFactory SharpEvoImagerDependencyInjectionFactory;

        public DependencyInjectionFactory()
        {
            ContextCameraChannelDependencyInjectionFactory = new ContextCameraChannelDependencyInjectionFactory();
            LprCameraChannelDependencyInjectionFactory = new LprCameraChannelDependencyInjectionFactory();
            SharpEvoImagerDependencyInjectionFactory = new SharpEvoImagerDependencyInjectionFactory();
        }
    }
}
