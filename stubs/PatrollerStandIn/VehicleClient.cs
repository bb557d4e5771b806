// Stand-in for the in-vehicle Patroller application's side of the plate reader's Patroller extension: it connects
// to the unit's IPlateReaderService (duplex net.tcp session), registers as a mobile client through AddClient and
// receives the unit's reads through IPlateReaderCallback; it calls the unit's ICalibrationService; it hosts the
// Patroller's SNTP service (IPatrollerSntpServer at http://<this machine>:<port>/Sntp) that the unit reads its time from.
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Xml;
using Lantedor.LicensePlateManagement.PlateReader.Contracts.Patroller.v201309;
using QualaZo.Common.Objects.PlateReader.Service.Interface;
using QualaZo.Common.Objects.Sntp;
using QualaZo.Common.Utilities;
using EnumUtility = QualaZo.Common.Utilities.EnumUtility;

namespace PatrollerStandIn
{
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class VehicleClient : IPlateReaderCallback, IDisposable
    {
        private DuplexChannelFactory<IPlateReaderService> m_factory;

        public event EventHandler<LicensePlateReaderServiceChangedEventArgs> BestPlateServiceChanged;
        public event EventHandler<TireImageEventArgs> NewTireImageReceived;
        public event Func<DateTime, bool> IsTireImageNeededDelegate;

        /// <summary>
        /// The reads the unit pushed, in order.
        /// </summary>
        public BlockingCollection<PlateReaderServiceLicensePlate> Reads { get; } = new BlockingCollection<PlateReaderServiceLicensePlate>();

        public IPlateReaderService Unit { get; private set; }

        /// <summary>
        /// The unit's messages carry images: the reader quotas are lifted as the unit's own binding does.
        /// </summary>
        public static NetTcpBinding Binding()
        {
            return new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max };
        }

        /// <summary>
        /// Opens a session to the unit's plate reader service (net.tcp://host:4545/PlateReader/) and registers
        /// this vehicle as a mobile client whose SNTP service listens on sntpPort (0: none).
        /// </summary>
        public void Connect(string unitUrl, string clientName, int sntpPort)
        {
            m_factory = new DuplexChannelFactory<IPlateReaderService>(new InstanceContext(this), Binding(), unitUrl);
            Unit = m_factory.CreateChannel();
            Unit.AddClient(new PlateReaderClient(clientName, new Version(1, 0), EnumUtility.CameraOrientationType.Right, ApplicationType.Mobile, unitUrl, sntpPort));
        }

        /// <summary>
        /// Sends a camera's serial number and calibration to the unit's calibration service.
        /// </summary>
        public static void Calibrate(string calibrationUrl, int cameraIndex, string serialNumber, byte[] data)
        {
            var factory = new ChannelFactory<ICalibrationService>(Binding(), calibrationUrl);
            try
            {
                factory.CreateChannel().SetSerialNumberAndCalibrationData(cameraIndex, serialNumber, data);
            }
            finally
            {
                factory.Abort();
            }
        }

        public void OnBestPlateChanged(PlateReaderServiceLicensePlate plate)
        {
            Reads.Add(plate);
            BestPlateServiceChanged?.Invoke(this, new LicensePlateReaderServiceChangedEventArgs(plate));
        }

        public void KeepAlive()
        {
        }

        public void OnNewTireImageReceived(TireRawImage plate)
        {
            NewTireImageReceived?.Invoke(this, new TireImageEventArgs(plate));
        }

        public IAsyncResult BeginOnNewTireImageReceived(TireRawImage plate, AsyncCallback callback, object asyncState)
        {
            OnNewTireImageReceived(plate);
            var result = new CompletedResult(asyncState);
            callback?.Invoke(result);
            return result;
        }

        public void EndOnNewTireImageReceived(IAsyncResult result)
        {
        }

        public bool IsTireImageNeeded(DateTime imageTime)
        {
            return IsTireImageNeededDelegate?.Invoke(imageTime) ?? false;
        }

        public void Dispose()
        {
            // Mono's net.tcp session close waits for the unit's reply that never comes: abort.
            m_factory?.Abort();
        }

        private sealed class CompletedResult : IAsyncResult
        {
            public CompletedResult(object state) { AsyncState = state; }
            public object AsyncState { get; }
            public System.Threading.WaitHandle AsyncWaitHandle => new System.Threading.ManualResetEvent(true);
            public bool CompletedSynchronously => true;
            public bool IsCompleted => true;
        }
    }

    /// <summary>
    /// The Patroller's SNTP service: answers its own clock.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SntpServer : IPatrollerSntpServer
    {
        public DateTime GetServerDateTime()
        {
            return DateTime.Now;
        }

        public static ServiceHost Host(int port)
        {
            var host = new ServiceHost(new SntpServer(), new Uri($"http://127.0.0.1:{port}/Sntp"));
            host.AddServiceEndpoint(typeof(IPatrollerSntpServer), new BasicHttpBinding(BasicHttpSecurityMode.None), string.Empty);
            host.Open();
            return host;
        }
    }
}
