using System;
using CmuInterfaceControl;

namespace EvoInterfaceControl.LprControl
{
    /// <summary>
    /// A small scope dependency injection factory
    /// for internal LPR camera channel dependencies.
    /// </summary>
    internal class LprCameraChannelDependencyInjectionFactory
    {
        public Func<ILensController> LensControllerSupplier;

        public LprCameraChannelDependencyInjectionFactory()
        {
            LensControllerSupplier = () => new LensController(LensType.Lpr);
        }
    }
}
