/*
 * Two setters, each taking an IHalClient instance for the factory settings.
 */
namespace Lantedor.Sharp.Hal.Factory
{
    public interface IHalClientFactorySettingsConfigurator
    {
        void SetUniqueClientInstance(IHalClient client);

        void SetClientInstance(IHalClient client);
    }
}
