using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Logger;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// Discovery
    /// Answers to discovery requests received from clients.
    /// </summary>
    public class Discovery : IDiscovery
    {
        #region Constants

        /// <summary>
        /// SourceName
        /// </summary>
        private const string SourceName = "Discovery";
        #endregion

        #region Fields
        /// <summary>
        /// m_plateReader
        /// </summary>
        private readonly IPlateReader m_plateReader;

        /// <summary>
        /// m_plateReaderInstanceId
        /// </summary>
        private Guid m_plateReaderInstanceId;

        /// <summary>
        /// m_serialNumber
        /// </summary>
        private string m_serialNumber;

        /// <summary>
        /// m_udpDiscovery
        /// </summary>
        private UdpClient m_udpDiscovery;

        /// <summary>
        /// WCF port
        /// </summary>
        private int m_wcfServicePort;

        /// <summary>
        /// m_ExtensionName
        /// </summary>
        private string m_extensionName;

        #endregion

        #region Constructor

        /// <summary>
        /// Discovery
        /// </summary>
        /// <param name="plateReader"></param>
        /// <param name="wcfServicePort"></param>
        /// <param name="serialNumber"></param>
        /// <param name="instanceId"></param>
        /// <param name="discoveryPort"></param>
        /// <param name="extensionName">extension plate reader name</param>
        /// <param name="separateTireCameras">Indicates that tire cameras should have a different camera type in the discovery response. (Typical app behavior is to have the tire cameras show up with the other LPR cameras.)</param>
        public Discovery(IPlateReader plateReader, int wcfServicePort, string serialNumber, Guid instanceId, int discoveryPort, string extensionName, bool separateTireCameras = true)
        {
            if (plateReader == null)                        throw new ArgumentNullException("plateReader");

            m_wcfServicePort = wcfServicePort;
            m_plateReaderInstanceId = instanceId;
            // Broadcast is enabled and the client is bound to IPv4 only, so requests arrive only
            // over IPv4.
            m_udpDiscovery = new UdpClient(discoveryPort, AddressFamily.InterNetwork) { EnableBroadcast = true };

            m_plateReader = plateReader;
            m_extensionName = extensionName;
            m_serialNumber = serialNumber;

            m_separateTireCameras = separateTireCameras;

            Log.RegisterSourceIfNecessary(SourceName);
        }

        /// <summary>
        /// Discovery for the container: the listening settings come with StartListening (IDiscovery),
        /// as the extensions that start it give them. It answers for the manager's running plate reader
        /// (the container's IPlateReader is one per lifetime scope, a new one in the extension's scope).
        /// </summary>
        public Discovery(IPlateReaderManager plateReaderManager)
        {
            if (plateReaderManager == null)                 throw new ArgumentNullException("plateReaderManager");

            m_plateReader = plateReaderManager.PlateReader;

            Log.RegisterSourceIfNecessary(SourceName);
        }

        #endregion

        #region IDisposable Members

        private bool m_disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                // The flag is set before the socket is closed. A receive callback fired by the
                // close then sees it and does not re-arm BeginReceive.
                m_disposed = true;

                if (disposing)
                {
                    if (m_udpDiscovery != null)
                    {
                        m_udpDiscovery.Close();
                    }
                }
            }
        }

        #endregion 
        
        #region Methods

        /// <summary>
        /// OnUdpDiscoveryReceivedData
        /// </summary>
        /// <param name="result"></param>
        private void OnUdpDiscoveryReceivedData(IAsyncResult result)
        {
            // Callbacks still run after Close; without this check EndReceive would throw on the
            // disposed client.
            if (m_disposed)
            {
                return;
            }

            //
            // Send response to discovery request
            //
            IPEndPoint endpoint = null;
            try
            {
                var requestData = m_udpDiscovery.EndReceive(result, ref endpoint);

                // For some reason, when closing the camera and opening it again, the UDP discovery thought it got an empty message. Checking if validData is null to avoid exception.
                if (requestData != null)
                {
                    var data = Encoding.ASCII.GetString(requestData);
                    // Only the exact ASCII text "AVUnitReq" gets a reply; any other payload is
                    // ignored, but listening is still re-armed.
                    if (data == "AVUnitReq")
                    {
                        if (endpoint != null)
                        {
                            Log.LogInformation(SourceName, $"Received discovery request from '{endpoint.Address}:{endpoint.Port}'");
                        }

                        string sendValue = BuildUdpDiscoveryResponseString();
                        var sendData = Encoding.ASCII.GetBytes(sendValue);
                        // The reply goes back to the endpoint that EndReceive filled in, meaning
                        // the sender of the request.
                        m_udpDiscovery.Send(sendData, sendData.Length, endpoint);

                        if (endpoint != null)
                        {
                            Log.LogInformation(SourceName, $"Sent following discovery answer to '{endpoint.Address}:{endpoint.Port}': {sendValue}");
                        }
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // this thread failed because udp socket is not available anymore
                return;
            }
            catch (Exception e)
            {
                Log.LogWarning(SourceName, "Discovery failed.", e);
            }
            finally
            {
                try
                {
                    // Each callback starts the next receive, so listening continues across both
                    // errors and ignored messages. An exception other than disposal stops
                    // listening for good, which is why it is logged as an error.
                    if (!m_disposed)
                    {
                        m_udpDiscovery.BeginReceive(OnUdpDiscoveryReceivedData, null);
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Do nothing, this could happen if the discervy startlistening is called after the udp client is disposed.
                }
                catch (Exception exception)
                {
                    Log.LogError(SourceName, "No longer listening for discovery requests.", exception);
                }
            }
        }

        /// <summary>
        /// Takes the listening settings (see the constructor with the same arguments) and starts listening.
        /// </summary>
        public void StartListening(int wcfServicePort, string serialNumber, Guid instanceId, int discoveryPort, string extensionName, bool separateTireCameras = true)
        {
            m_wcfServicePort = wcfServicePort;
            m_plateReaderInstanceId = instanceId;
            m_udpDiscovery = new UdpClient(discoveryPort, AddressFamily.InterNetwork) { EnableBroadcast = true };
            m_extensionName = extensionName;
            m_serialNumber = serialNumber;
            m_separateTireCameras = separateTireCameras;

            StartListening();
        }

        /// <summary>
        /// StartListening
        /// </summary>
        public void StartListening()
        {
            // Calling this more than once would start overlapping receives on the same client.
            m_udpDiscovery.BeginReceive(OnUdpDiscoveryReceivedData, null);
        }

        /// <summary>
        /// BuildUdpDiscoveryResponseString
        /// </summary>
        /// <returns></returns>
        private string BuildUdpDiscoveryResponseString()
        {
            var stringBuilder = new StringBuilder();
            // The reply is one field per line with a short key prefix. The optional fields are
            // left out when empty, and a port of -1 is left out entirely.
            stringBuilder.AppendLine("AVUnitResp");
            stringBuilder.AppendLine("SW:" + m_plateReader.SoftwareVersion);
            stringBuilder.AppendLine("FW:" + m_plateReader.FirmwareVersion);
            stringBuilder.AppendLine("N:" + Environment.MachineName);
            if (!string.IsNullOrEmpty(m_extensionName))
            {
                //Extension name
                stringBuilder.AppendLine("X:" + m_extensionName);
            }
            if (!string.IsNullOrEmpty(m_serialNumber))
            {
                stringBuilder.AppendLine("S:" + m_serialNumber);
            }
            if (m_wcfServicePort != -1) // invalid port
            {
                stringBuilder.AppendLine("P:" + m_wcfServicePort);
            }

            stringBuilder.AppendLine("ID:" + m_plateReaderInstanceId);

            var cameraConnected = new List<string>();
            var cameraLpr = new List<string>();
            var cameraTireIllumination = new List<string>();

            // Cameras whose purpose matches none of the cases do not appear in the reply.
            foreach (var camera in m_plateReader.CamerasFromName.Values)
            {
                switch (camera.Purpose)
                {
                    case CameraPurposeType.Connectivity:
                        cameraConnected.Add(camera.Name);
                        break;

                    case CameraPurposeType.Tire:
                    {
                        // Depending on the plate reader application, the tire camera purpose can be reported as Lpr for easy integration,
                        // or as TireIllumination, indicating that this camera has a different purpose.
                        if (m_separateTireCameras)
                        {
                            cameraTireIllumination.Add(camera.Name);
                        }
                        else
                        {
                            cameraLpr.Add(camera.Name);
                        }
                        break;
                    }

                    case CameraPurposeType.Lpr:
                    case CameraPurposeType.ContextLpr:
                        cameraLpr.Add(camera.Name);
                        break;
                }
            }

            if (cameraLpr.Count > 0)
            {
                // Camera names are joined with "|", so a name that contains "|" cannot be told
                // apart by the receiver.
                stringBuilder.AppendLine("LPR:" + string.Join("|", cameraLpr.ToArray()));
            }

            if (cameraConnected.Count > 0)
            {
                stringBuilder.AppendLine("CON:" + string.Join("|", cameraConnected.ToArray()));
            }

            if (cameraTireIllumination.Count > 0)
            {
                stringBuilder.AppendLine("TIR:" + string.Join("|", cameraTireIllumination.ToArray()));
            }

            return stringBuilder.ToString();
        }

        #endregion

        //Extension Plate Reader: Separate the tire cameras in a different camera type in the discovery response
        private bool m_separateTireCameras;
    }
}
