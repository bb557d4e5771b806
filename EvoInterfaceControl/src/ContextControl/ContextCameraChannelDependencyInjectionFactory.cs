using System;
using CmuInterfaceControl;

namespace EvoInterfaceControl.ContextControl
{
    internal class ContextCameraChannelDependencyInjectionFactory
    {
        public Func<ILensController> LensControllerSupplier;

        public ContextCameraChannelDependencyInjectionFactory()
        {
            LensControllerSupplier = () => new LensController(LensType.Context);
        }
    }
}
