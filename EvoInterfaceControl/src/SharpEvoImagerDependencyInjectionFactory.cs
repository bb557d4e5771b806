/*
 * Holds the delegate SharpEvoImager calls to create its DMA enabler; by default it builds one from
 * ring size and both image sizes.
 */
using System;
using Quanevik;
using DmaEnabler = Quanevik.DmaEnabler;

namespace EvoInterfaceControl
{
    internal class SharpEvoImagerDependencyInjectionFactory
    {
        public Func<int, int, int, IDmaEnabler> DmaEnablerSupplier;

        public SharpEvoImagerDependencyInjectionFactory()
        {
            DmaEnablerSupplier = (ringSize, lprImageSize, contextImageSize) =>
                new DmaEnabler(ringSize, lprImageSize, contextImageSize);
        }
    }
}
