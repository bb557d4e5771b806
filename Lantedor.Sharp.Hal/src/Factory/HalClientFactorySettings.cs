/*
 * Holds the client instance the factory returns once one is configured.
 */
namespace Lantedor.Sharp.Hal.Factory
{
    internal class HalClientFactorySettings
    {
        public IHalClient Client { get; set; }
    }
}
