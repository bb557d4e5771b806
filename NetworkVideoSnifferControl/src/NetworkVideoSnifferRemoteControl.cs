/*
 * Builds a client proxy for that contract over a basic HTTP binding, creating it once when
 * constructed.
 */
using System.ServiceModel;

namespace NetworkVideoSnifferControl {
	public class NetworkVideoSnifferRemoteControl {
		
		public static readonly string UrlPrefix = "http://localhost:8000/networkvideosniffercontrol/";

		ChannelFactory<INetworkVideoSnifferControl> m_channelFactory;

		public INetworkVideoSnifferControl Proxy { get; private set; }

		public NetworkVideoSnifferRemoteControl(string urlSuffix) {
			m_channelFactory = new ChannelFactory<INetworkVideoSnifferControl>(
				new BasicHttpBinding(),
				new EndpointAddress(UrlPrefix + urlSuffix)
			);
			Proxy = m_channelFactory.CreateChannel();
		}

	}
}
