/*
 * Runs one caller-supplied action against a freshly connected HAL client and turns any failure
 * into a log entry instead of an exception. On a virtual machine or workstation it first registers
 * the emulated client as the factory's single instance, so CreateAndConnect hands out the emulator
 * rather than real hardware.
 */
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.Sharp.Hal;
using static Lantedor.Sharp.Hal.Client;
using Lantedor.Sharp.Hal.Factory;
using System;

namespace Sharp.Hal.Emulator
{
    public sealed class HalHelper
    {
        /// <summary>
        /// Nothing is returned or rethrown, so the caller cannot tell success from failure;
        /// operationName and sourceName only feed the log text.
        /// </summary>
        public static void TryHalOperation(Action<IHalClient> operation, string operationName, string sourceName)
        {
                try
                {
                    if((HardwareAbstractionHelper.IsRunningOnVirtualMachine()) ||
                       (HardwareAbstractionHelper.IsRunningOnWorkstation()))
                    {
                        // Runs on every call and registers a new emulated instance each time.
                        HalClientFactory
                            .Configure(conf =>
                                        conf
                                        .SetUniqueClientInstance(new SharpEvoEmulatedHalClient()));
                    }


                    // The using block disposes the client even when the operation throws.
                    using (var halClient = HalClientFactory.CreateAndConnect())
                    {
                        operation(halClient);
                    }
                }
                catch (BadReplyException ex)
                {
                    Log.LogDebug(sourceName, String.Format("Operation failed: {0}. CMU or SharpHal probably not responding.",
                                                          operationName), ex);

                }
                catch (Exception e)
                {
                    Log.LogWarning(sourceName, String.Format("Operation failed: {0}.", operationName), e);
                }
        }
    }
}
