using Lantedor.Communication.Bindings;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;

namespace Lantedor.Communication.Bindings
{
	public static class BindingFactory
	{
		public static bool GetClientIP(out string address, out int port)
		{
			try
			{
				RemoteEndpointMessageProperty data = OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
				address = ((data != null) ? data.Address : string.Empty);
				port = ((data != null) ? data.Port : 0);
			}
			catch (Exception)
			{
				address = string.Empty;
				port = 0;
				return false;
			}
			return true;
		}

		public static Binding GetHttpBinding()
		{
			return new BasicHttpBinding(BasicHttpSecurityMode.None)
			{
				CloseTimeout = new TimeSpan(0, 1, 0),
				OpenTimeout = new TimeSpan(0, 1, 0),
				ReceiveTimeout = new TimeSpan(0, 1, 0),
				SendTimeout = new TimeSpan(0, 1, 0),
				AllowCookies = false,
				BypassProxyOnLocal = false,
				HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
				MaxBufferSize = 2147483647,
				MaxBufferPoolSize = 2147483647L,
				MaxReceivedMessageSize = 2147483647L,
				MessageEncoding = WSMessageEncoding.Text,
				TextEncoding = Encoding.UTF8,
				TransferMode = TransferMode.Buffered,
				UseDefaultWebProxy = true,
				ReaderQuotas = new XmlDictionaryReaderQuotas
				{
					MaxDepth = 2147483647,
					MaxStringContentLength = 2147483647,
					MaxBytesPerRead = 2147483647,
					MaxNameTableCharCount = 2147483647,
					MaxArrayLength = 2147483647
				}
			};
		}

		public static Binding GetNetTcpBinding()
		{
			return new NetTcpBinding(SecurityMode.None)
			{
				CloseTimeout = new TimeSpan(0, 1, 0),
				OpenTimeout = new TimeSpan(0, 1, 0),
				ReceiveTimeout = new TimeSpan(0, 1, 0),
				SendTimeout = new TimeSpan(0, 1, 0),
				HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
				MaxBufferSize = 2147483647,
				MaxBufferPoolSize = 2147483647L,
				MaxReceivedMessageSize = 2147483647L,
				TransferMode = TransferMode.Buffered
			};
		}

		public static Binding GetNetTcpBindingOle()
		{
			NetTcpBinding netTcpBinding = new NetTcpBinding(SecurityMode.None)
			{
				CloseTimeout = new TimeSpan(0, 1, 0),
				OpenTimeout = new TimeSpan(0, 1, 0),
				ReceiveTimeout = new TimeSpan(0, 1, 0),
				SendTimeout = new TimeSpan(0, 1, 0),
				HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
				MaxBufferSize = 2147483647,
				MaxBufferPoolSize = 2147483647L,
				MaxReceivedMessageSize = 2147483647L,
				TransferMode = TransferMode.Buffered,
				TransactionProtocol = TransactionProtocol.OleTransactions
			};
			netTcpBinding.ReliableSession.InactivityTimeout = TimeSpan.FromMinutes(30.0);
			return netTcpBinding;
		}
	}
}
