/*
 * Builds the imager and its camera channels from start parameters over one shared FPGA access
 * object. The public Create supplies a fresh DependencyInjectionFactory and hands off to the
 * internal overload. That overload sets the global log and wraps the driver in protected memory
 * access. It then builds GPIO, timebase and DMA controllers that both channels share. The LPR
 * channel is always built; the context channel exists only when its start parameters are non-null.
 */
using EvoInterfaceControl.ContextControl;
using EvoInterfaceControl.LprControl;
using Quanevik;

namespace EvoInterfaceControl
{
    public static class CameraChannelFactory
    {
        public static void Create(LprCameraChannelStartParameters lprCameraChannelStartParameters,
            ContextCameraChannelStartParameters contextCameraChannelStartParameters, ILog log,
            out ISharpEvoImager imager, out ILprCameraChannel lprCameraChannel,
            out IContextCameraChannel contextCameraChannel)
        {
            Create(new DependencyInjectionFactory(), lprCameraChannelStartParameters, contextCameraChannelStartParameters, log, out imager, out lprCameraChannel, out contextCameraChannel);
        }

        internal static void Create(DependencyInjectionFactory factory, LprCameraChannelStartParameters lprCameraChannelStartParameters,
            ContextCameraChannelStartParameters contextCameraChannelStartParameters, ILog log,
            out ISharpEvoImager imager, out ILprCameraChannel lprCameraChannel,
            out IContextCameraChannel contextCameraChannel)
        {
            // Installs the shared log before any hardware object is constructed.
            Log.SetLog(log);

            // A null context parameter set disables the context channel, and the same flag is
            // passed to the timebase so it knows whether a context channel exists.
            var isContextEnabled = contextCameraChannelStartParameters != null;

            // One object serves as both memory access and sequencer access, so both paths go
            // through the same protection and warning wrappers.
            var sequencerClientDriverAdapter = CreateFpgaProtectedMemoryAccess(log);
            IFpgaMemoryAccess fpgaMemoryAccess = sequencerClientDriverAdapter;
            ISequencerAccess sequencerAccess = sequencerClientDriverAdapter;

            var gpio      = new GpioAccess(fpgaMemoryAccess);
            var timebase   = new TimebaseController(fpgaMemoryAccess, gpio, isContextEnabled);
            var cdma       = new CdmaController(fpgaMemoryAccess);

            // Monitoring is initialised after the controllers exist and before either channel is
            // constructed.
            FpgaMonitoring.Init(true);

            var lprCameraChannelImplementation = new LprCameraChannel(lprCameraChannelStartParameters,
            fpgaMemoryAccess, gpio, factory.LprCameraChannelDependencyInjectionFactory.LensControllerSupplier(), timebase, sequencerAccess, log);

            var contextCameraChannelImplementation = isContextEnabled ? new ContextCameraChannel(
                contextCameraChannelStartParameters, fpgaMemoryAccess, gpio, timebase, factory.ContextCameraChannelDependencyInjectionFactory) : null;

            imager = new SharpEvoImager(contextCameraChannelImplementation, lprCameraChannelImplementation,
                timebase, cdma, sequencerAccess, factory.SharpEvoImagerDependencyInjectionFactory);
            lprCameraChannel = lprCameraChannelImplementation;
            // Null when the context channel is disabled, which matches the null passed to
            // SharpEvoImager.
            contextCameraChannel = contextCameraChannelImplementation;
        }

        private static FpgaProtectedMemoryAccess CreateFpgaProtectedMemoryAccess(ILog log)
        {
            var sca = new DriverAdapter();
            // The driver adapter must implement ISequencerAccess, or this cast throws
            // InvalidCastException.
            var sequencerAccess = (ISequencerAccess) sca;
            var fma = new FpgaMemoryAccess(sca);
            var warningAdapter = new SequencerAccessWithWarning(sequencerAccess, log);
            // The raw memory access and the warning adapter both sit over the same driver adapter
            // instance.
            var result = new FpgaProtectedMemoryAccess(fma, warningAdapter, log);
            return result;
        }
    }
}
