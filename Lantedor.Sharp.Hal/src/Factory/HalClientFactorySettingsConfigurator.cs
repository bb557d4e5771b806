namespace Lantedor.Sharp.Hal.Factory
{
    internal class HalClientFactorySettingsConfigurator : IHalClientFactorySettingsConfigurator
    {
        private readonly HalClientFactorySettings m_baseSettings;

        public HalClientFactorySettingsConfigurator(HalClientFactorySettings baseSettings) 
        {
            m_baseSettings = baseSettings;
        }

        /// <summary>
        /// <para>Allows to override the <c>HalClientFactory.Create()</c> and <c>HalClientFactory.CreateAndConnect()</c> methods.</para>
        /// <para>if the client instance is not yet set, or the client instance is set to null, the client instance are set to <c>client</c></para>
        /// </summary>
        /// <param name="client">The new client instance.</param>
        public void SetUniqueClientInstance(IHalClient client)
        {
            if (m_baseSettings.Client == null || client == null)
            {
                m_baseSettings.Client = client;
            }
        }

        /// <summary>
        /// <para>Allows to override the <c>HalClientFactory.Create()</c> and <c>HalClientFactory.CreateAndConnect()</c> methods.</para>
        /// <para>The client instance are set to <c>client</c>, it can be null.</para>
        /// </summary>
        /// <param name="client">The new client instance.</param>
        public void SetClientInstance(IHalClient client)
        {
            m_baseSettings.Client = client;
        }
    }
}
