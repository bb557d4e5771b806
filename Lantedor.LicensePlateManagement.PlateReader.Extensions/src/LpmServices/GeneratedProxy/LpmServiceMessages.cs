// The message contracts of the outbound LpmService (LpmService.cs) that the generated proxy names and
// LpmServices.cs does not hold, written in its form: a request carries the data contract of its operation
// (LpmService.Client.cs), a response its outcome. The Security Center client uses the LprUnit* ones.
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy
{
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "ProcessPatrollerPositionRequest", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class ProcessPatrollerPositionRequest
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public PositionData PositionData;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "ProcessPatrollerPositionResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class ProcessPatrollerPositionResponse
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public FailureReason FailureReason;

        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 1)]
        public bool Successful;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "ProcessHitRequest", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class ProcessHitRequest
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public HitData HitData;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "ProcessHitResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class ProcessHitResponse
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public FailureReason FailureReason;

        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 1)]
        public bool Successful;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "ProcessPatrollerReadRequest", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class ProcessPatrollerReadRequest
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public PatrollerReadData ReadData;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "ProcessPatrollerReadResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class ProcessPatrollerReadResponse
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public FailureReason FailureReason;

        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 1)]
        public bool Successful;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "ProcessLprUnitReadRequest", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class ProcessLprUnitReadRequest
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public LprUnitReadData ReadData;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "ProcessLprUnitReadResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class ProcessLprUnitReadResponse
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public FailureReason FailureReason;

        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 1)]
        public bool Successful;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "PatrollerConnectRequest", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class PatrollerConnectRequest
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public PatrollerInfo PatrollerInfo;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "PatrollerConnectResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class PatrollerConnectResponse
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public ConnectionResult ConnectionResult;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "PatrollerDisconnectRequest", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class PatrollerDisconnectRequest
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "PatrollerDisconnectResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class PatrollerDisconnectResponse
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "SendOffloadDataRequest", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class SendOffloadDataRequest
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "SendOffloadDataResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class SendOffloadDataResponse
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public FailureReason FailureReason;

        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 1)]
        public bool Successful;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "KeepAliveRequest", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class KeepAliveRequest
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "KeepAliveResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class KeepAliveResponse
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "LprUnitConnectRequest", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class LprUnitConnectRequest
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public LprUnitInfo PlateReaderInfo;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "LprUnitConnectResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class LprUnitConnectResponse
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public ConnectionResult ConnectionResult;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "LprUnitDisconnectRequest", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class LprUnitDisconnectRequest
    {
        [MessageBodyMember(Namespace = "http://www.vendor.example/QualaZo/2013/05", Order = 0)]
        public string LprUnitSerialNumber;
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "LprUnitDisconnectResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class LprUnitDisconnectResponse
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "GetPatrollerUsersRequest", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class GetPatrollerUsersRequest
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "GetPatrollerUsersResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class GetPatrollerUsersResponse
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "GetDataResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class GetDataResponse
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "GetDeltaResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class GetDeltaResponse
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "KeepAlivePatrollerRequest", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class KeepAlivePatrollerRequest
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "GetDateTimeUtcRequest", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class GetDateTimeUtcRequest
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "GetDateTimeUtcResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class GetDateTimeUtcResponse
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "GetSpecificPacketResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class GetSpecificPacketResponse
    {
    }

    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContract(WrapperName = "GetSpecificDeltaPacketResponse", WrapperNamespace = "http://www.vendor.example/QualaZo/2013/05", IsWrapped = true)]
    public class GetSpecificDeltaPacketResponse
    {
    }

    /// <summary>
    /// The text parser the server applies to the lists it sends (GetData, GetDelta).
    /// </summary>
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "TextParser", Namespace = "http://schemas.datacontract.org/2004/07/QualaZo.Common.Objects.LpmService")]
    public enum TextParser
    {
        [EnumMember]
        Default = 0,
    }

    /// <summary>
    /// The unit that connects to the server (LprUnitConnect), built by ExternalSystemConnectionManager.
    /// </summary>
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "LprUnitInfo", Namespace = "http://schemas.datacontract.org/2004/07/QualaZo.Common.Objects.LpmService")]
    public partial class LprUnitInfo : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
        [DataMember] public LprUnitCapabilities Capabilities { get; set; }
        [DataMember] public FirmwareComponentCompatibility[] ComponentVersionsCompatiblity { get; set; }
        [DataMember] public bool Connected { get; set; }
        [DataMember] public string[] ContextCameraNames { get; set; }
        [DataMember] public string FirmwareVersion { get; set; }
        [DataMember] public string FriendlyName { get; set; }
        [DataMember] public string IPAddress { get; set; }
        [DataMember] public string[] LprCameraNames { get; set; }
        [DataMember] public string MachineName { get; set; }
        [DataMember] public string[] OutputNames { get; set; }
        [DataMember] public Guid PlateReaderInstanceId { get; set; }
        [DataMember] public TimeZoneInfo PlateReaderTimeZone { get; set; }
        [DataMember(IsRequired = true)] public string SerialNumber { get; set; }
        [DataMember] public string SoftwareVersion { get; set; }
        [DataMember] public bool SupportsLPMProtocol { get; set; }
        [DataMember] public int WcfServicePort { get; set; }
    }

    /// <summary>
    /// The firmware of one component of the unit and whether the server's minimum accepts it.
    /// </summary>
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "FirmwareComponentCompatibility", Namespace = "http://schemas.datacontract.org/2004/07/QualaZo.Common.Objects.LpmService")]
    public partial class FirmwareComponentCompatibility : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
        [DataMember] public string ComponentId { get; set; }
        [DataMember] public string ComponentType { get; set; }
        [DataMember] public bool IsKnownComponent { get; set; }
        [DataMember] public bool IsVersionAcceptable { get; set; }
        [DataMember] public string MinimumVersion { get; set; }
        [DataMember] public string Version { get; set; }
    }
}
