// Stand-in for the Security Center server's LpmService (the service a plate reader's Security Center extension
// calls): LprUnitConnect, LprUnitDisconnect, KeepAlive and ProcessLprUnitRead are served; each read is written
// to <folder>/<read id>.txt (plate, time, unit, camera, position) with its LPR and context images beside it.
// The operations a patroller uses are not served.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ServiceModel;
using Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy;

namespace SecurityCenterStandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class LpmServiceStandIn : LpmService
    {
        private readonly string m_folder;
        private readonly HashSet<string> m_connectedUnits = new HashSet<string>();

        public LpmServiceStandIn(string folder)
        {
            m_folder = Directory.CreateDirectory(folder).FullName;
        }

        public event Action<LprUnitReadData> ReadReceived;

        public IEnumerable<string> ConnectedUnits
        {
            get { lock (m_connectedUnits) { return new List<string>(m_connectedUnits); } }
        }

        public LprUnitConnectResponse LprUnitConnect(LprUnitConnectRequest request)
        {
            var serialNumber = request.PlateReaderInfo?.SerialNumber;
            var accepted = !string.IsNullOrEmpty(serialNumber);
            if (accepted)
            {
                lock (m_connectedUnits) { m_connectedUnits.Add(serialNumber); }
            }

            return new LprUnitConnectResponse
            {
                ConnectionResult = new ConnectionResult
                {
                    IsSuccessful = accepted,
                    Error = accepted ? null : new SystemError { ErrorType = ErrorType.Failure, ExceptionMessage = "No serial number." }
                }
            };
        }

        public LprUnitDisconnectResponse LprUnitDisconnect(LprUnitDisconnectRequest request)
        {
            lock (m_connectedUnits) { m_connectedUnits.Remove(request.LprUnitSerialNumber ?? string.Empty); }
            return new LprUnitDisconnectResponse();
        }

        public KeepAliveResponse KeepAlive(KeepAliveRequest request)
        {
            return new KeepAliveResponse();
        }

        public ProcessLprUnitReadResponse ProcessLprUnitRead(ProcessLprUnitReadRequest request)
        {
            var read = request.ReadData;
            bool known;
            lock (m_connectedUnits) { known = read != null && m_connectedUnits.Contains(read.LprUnitSerialNumber ?? string.Empty); }
            if (!known)
            {
                return new ProcessLprUnitReadResponse { Successful = false, FailureReason = FailureReason.SourceEntityNotRecognized };
            }

            var name = Path.Combine(m_folder, read.ReadId.ToString("N"));
            File.WriteAllText(name + ".txt", string.Format(CultureInfo.InvariantCulture,
                "Plate={0}\nTimestampUtc={1:O}\nUnit={2}\nCamera={3}\nX={4}\nY={5}\n", read.PlateNumber, read.TimestampUtc, read.LprUnitSerialNumber, read.LprDeviceName, read.X, read.Y));
            if (read.LprImage != null)
            {
                File.WriteAllBytes(name + "_lpr.jpg", read.LprImage);
            }

            if (read.ContextImage != null)
            {
                File.WriteAllBytes(name + "_context.jpg", read.ContextImage);
            }

            ReadReceived?.Invoke(read);
            return new ProcessLprUnitReadResponse { Successful = true, FailureReason = FailureReason.None };
        }

        public ProcessPatrollerPositionResponse ProcessPatrollerPosition(ProcessPatrollerPositionRequest request) => throw NotServed();
        public ProcessHitResponse ProcessHit(ProcessHitRequest request) => throw NotServed();
        public ProcessPatrollerReadResponse ProcessPatrollerRead(ProcessPatrollerReadRequest request) => throw NotServed();
        public PatrollerConnectResponse PatrollerConnect(PatrollerConnectRequest request) => throw NotServed();
        public PatrollerDisconnectResponse PatrollerDisconnect(PatrollerDisconnectRequest request) => throw NotServed();
        public SendOffloadDataResponse SendOffloadData(SendOffloadDataRequest request) => throw NotServed();
        public GetPatrollerUsersResponse GetPatrollerUsers(GetPatrollerUsersRequest request) => throw NotServed();
        public GetDataResponse GetData(GetDataRequest request) => throw NotServed();
        public GetDeltaResponse GetDelta(GetDeltaRequest request) => throw NotServed();
        public KeepAlivePatrollerResponse KeepAlivePatroller(KeepAlivePatrollerRequest request) => throw NotServed();
        public GetDateTimeUtcResponse GetDateTimeUtc(GetDateTimeUtcRequest request) => throw NotServed();
        public GetSpecificPacketResponse GetSpecificPacket(GetSpecificPacketRequest request) => throw NotServed();
        public GetSpecificDeltaPacketResponse GetSpecificDeltaPacket(GetSpecificDeltaPacketRequest request) => throw NotServed();
        public ChangePatrollerUserPasswordResponse ChangePatrollerUserPassword(ChangePatrollerUserPasswordRequest request) => throw NotServed();
        public Payload ProcessMessage(Payload request) => throw NotServed();

        private static FaultException NotServed() => new FaultException("The Security Center stand-in serves plate reader units only.");
    }
}
