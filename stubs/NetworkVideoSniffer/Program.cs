// Stand-in for NetworkVideoSniffer.exe (an outside program, not in this repository): started as
// "NetworkVideoSniffer.exe -d <id>", it hosts INetworkVideoSnifferControl (BasicHttpBinding) at
// NetworkVideoSnifferRemoteControl.UrlPrefix + id. ListenTo/ListenToAudio receive the RTP stream
// sent to the given UDP port and report the packets and bytes received; Stop/StopAudio end it.
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using NetworkVideoSnifferControl;

namespace NetworkVideoSniffer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SnifferService : INetworkVideoSnifferControl
    {
        private Receiver m_video;
        private Receiver m_audio;

        public void ListenTo(IPAddress addr, ushort port, string compressionType)
        {
            Stop();
            m_video = new Receiver("video " + compressionType, addr, port);
        }

        public void Stop()
        {
            Interlocked.Exchange(ref m_video, null)?.Dispose();
        }

        public void ListenToAudio(IPAddress addr, ushort port)
        {
            StopAudio();
            m_audio = new Receiver("audio", addr, port);
        }

        public void StopAudio()
        {
            Interlocked.Exchange(ref m_audio, null)?.Dispose();
        }

        private sealed class Receiver : IDisposable
        {
            private readonly UdpClient m_client;
            private readonly string m_name;
            private long m_packets;
            private long m_bytes;

            public Receiver(string name, IPAddress address, ushort port)
            {
                m_name = name;
                m_client = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                if (address != null && IsMulticast(address))
                {
                    m_client.JoinMulticastGroup(address);
                }
                Console.WriteLine("Listening to {0} on {1}:{2}", name, address, port);
                new Thread(Receive) { IsBackground = true }.Start();
            }

            private static bool IsMulticast(IPAddress address)
            {
                byte first = address.GetAddressBytes()[0];
                return address.AddressFamily == AddressFamily.InterNetwork && first >= 224 && first <= 239;
            }

            private void Receive()
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    while (true)
                    {
                        byte[] data = m_client.Receive(ref from);
                        if (Interlocked.Increment(ref m_packets) % 100 == 1)
                        {
                            Console.WriteLine("{0}: {1} RTP packets, {2} bytes, last seq {3}", m_name, m_packets, Interlocked.Add(ref m_bytes, data.Length),
                                data.Length >= 4 ? (data[2] << 8) | data[3] : -1);
                        }
                        else
                        {
                            Interlocked.Add(ref m_bytes, data.Length);
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                catch (SocketException)
                {
                }
            }

            public void Dispose()
            {
                Console.WriteLine("{0}: stopped after {1} packets, {2} bytes", m_name, m_packets, m_bytes);
                m_client.Close();
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int index = Array.IndexOf(args, "-d");
            string id = index >= 0 && index + 1 < args.Length ? args[index + 1] : "0";
            using (var host = new ServiceHost(new SnifferService()))
            {
                host.AddServiceEndpoint(typeof(INetworkVideoSnifferControl), new BasicHttpBinding(), new Uri(NetworkVideoSnifferRemoteControl.UrlPrefix + id));
                host.Open();
                Console.WriteLine("NetworkVideoSniffer control on " + NetworkVideoSnifferRemoteControl.UrlPrefix + id);
                // Runs until the simulator kills it.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
