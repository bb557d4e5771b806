using System;

namespace Lantedor.Sharp.Hal.Factory
{
    public static class HalClientFactory
    {
        /// <summary>
        /// Default connect timeout
        /// </summary>
        public static readonly int ConnectTimeout = 10000;

        private static readonly HalClientFactorySettings Settings = new HalClientFactorySettings();

        /// <summary>
        /// Provides contract for configuring HAL Client Factory
        /// </summary>
        /// <param name="configure"></param>
        public static void Configure(Action<IHalClientFactorySettingsConfigurator> configure)
        {
            var configurator = new HalClientFactorySettingsConfigurator(Settings);
            configure(configurator);
        }

        /// <summary>
        /// <para>Method used to get the HAL Client.</para>
        /// <para>It returns an instance based on <c>IHalClientFactorySettingsConfigurator.SetUniqueClientInstance</c> or <c>IHalClientFactorySettingsConfigurator.SetClientInstance</c> method result.</para>
        /// <para>Default implementation from Lantedor.Sharp.Hal returns an non-connected instance of Lantedor.Sharp.Hal.Client.</para>
        /// <para>To override the Client use <c>IHalClientFactorySettingsConfigurator</c> configurator.</para>
        /// </summary>
        /// <returns>A HAL Client instance</returns>
        public static IHalClient Create()
        {
            return Settings.Client ?? new Client();
        }

        /// <summary>
        /// <para>Method used to get a connected HAL Client.</para>
        /// <para>It returns a connected instance based on <c>IHalClientFactorySettingsConfigurator.SetUniqueClientInstance</c> or <c>IHalClientFactorySettingsConfigurator.SetClientInstance</c> method result.</para>
        /// <para>Default implementation from Lantedor.Sharp.Hal returns a connected instance of Lantedor.Sharp.Hal.Client.</para>
        /// <para>To override the Client use <c>IHalClientFactorySettingsConfigurator</c> configurator.</para>
        /// </summary>
        /// <returns>A connected HAL Client instance</returns>
        public static IHalClient CreateAndConnect()
        {
            if (Settings.Client != null)
            {
                Settings.Client.Connect(ConnectTimeout);
                return Settings.Client;
            }

            var client = new Client();
            client.Connect(ConnectTimeout);
            return client;
        }
    }
}
