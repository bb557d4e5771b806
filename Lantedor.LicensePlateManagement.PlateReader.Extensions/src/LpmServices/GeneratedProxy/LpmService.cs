using System;
using System.CodeDom.Compiler;
using System.Runtime.Serialization;
using System.ServiceModel;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy
{
    /// <summary>
    /// Interface LpmService
    /// </summary>
    [ServiceContract(Namespace = "http://www.lantedor.com/QualaZo/2013/05", ConfigurationName = "Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy.LpmService")]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public interface LpmService
    {
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/ProcessPatrollerPosition", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/ProcessPatrollerPositionResponse")]
        ProcessPatrollerPositionResponse ProcessPatrollerPosition(ProcessPatrollerPositionRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/ProcessHit", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/ProcessHitResponse")]
        ProcessHitResponse ProcessHit(ProcessHitRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/ProcessPatrollerRead", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/ProcessPatrollerReadResponse")]
        ProcessPatrollerReadResponse ProcessPatrollerRead(ProcessPatrollerReadRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/ProcessLprUnitRead", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/ProcessLprUnitReadResponse")]
        ProcessLprUnitReadResponse ProcessLprUnitRead(ProcessLprUnitReadRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/PatrollerConnect", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/PatrollerConnectResponse")]
        PatrollerConnectResponse PatrollerConnect(PatrollerConnectRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/PatrollerDisconnect", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/PatrollerDisconnectResponse")]
        PatrollerDisconnectResponse PatrollerDisconnect(PatrollerDisconnectRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/SendOffloadData", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/SendOffloadDataResponse")]
        SendOffloadDataResponse SendOffloadData(SendOffloadDataRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/KeepAlive", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/KeepAliveResponse")]
        KeepAliveResponse KeepAlive(KeepAliveRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/LprUnitConnect", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/LprUnitConnectResponse")]
        LprUnitConnectResponse LprUnitConnect(LprUnitConnectRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/LprUnitDisconnect", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/LprUnitDisconnectResponse")]
        LprUnitDisconnectResponse LprUnitDisconnect(LprUnitDisconnectRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/GetPatrollerUsers", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/GetPatrollerUsersResponse")]
        GetPatrollerUsersResponse GetPatrollerUsers(GetPatrollerUsersRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/GetData", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/GetDataResponse")]
        GetDataResponse GetData(GetDataRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/GetDelta", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/GetDeltaResponse")]
        GetDeltaResponse GetDelta(GetDeltaRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/KeepAlivePatroller", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/KeepAlivePatrollerResponse")]
        KeepAlivePatrollerResponse KeepAlivePatroller(KeepAlivePatrollerRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/GetDateTimeUtc", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/GetDateTimeUtcResponse")]
        GetDateTimeUtcResponse GetDateTimeUtc(GetDateTimeUtcRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/GetSpecificPacket", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/GetSpecificPacketResponse")]
        GetSpecificPacketResponse GetSpecificPacket(GetSpecificPacketRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/GetSpecificDeltaPacket", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/GetSpecificDeltaPacketResponse")]
        GetSpecificDeltaPacketResponse GetSpecificDeltaPacket(GetSpecificDeltaPacketRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/ChangePatrollerUserPassword", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/ChangePatrollerUserPasswordResponse")]
        ChangePatrollerUserPasswordResponse ChangePatrollerUserPassword(ChangePatrollerUserPasswordRequest request);
        
        [OperationContract(Action = "http://www.lantedor.com/QualaZo/2013/05/LpmService/ProcessMessage", ReplyAction = "http://www.lantedor.com/QualaZo/2013/05/LpmService/ProcessMessageResponse")]
        Payload ProcessMessage(Payload request);
    }

    /// <summary>
    /// ErrorType enumerated values
    /// </summary>
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "ErrorType", Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Synergis.Common.Enumerations")]
    public enum ErrorType
    {
        [EnumMember]
        Success = 0,
        [EnumMember]
        Failure = 1,
        [EnumMember]
        LicenseCheckFailed = 2,
        [EnumMember]
        TooManyResults = 3,
        [EnumMember]
        ConstraintViolation = 4,
        [EnumMember]
        DeleteForeignKeyViolation = 5,
        [EnumMember]
        RecursionViolation = 6,
        [EnumMember]
        ProxyDeniedModifications = 7,
        [EnumMember]
        UserLackPrivilege = 8,
        [EnumMember]
        ChangePasswordFailed = 9,
        [EnumMember]
        InvalidUserName = 10,
        [EnumMember]
        RemoteProxyDeniedModifications = 11,
        [EnumMember]
        EmptyQuery = 12,
    }

    /// <summary>
    /// HitType enumerated values
    /// </summary>
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "HitType", Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Synergis.Common.Enumerations")]
    public enum HitType
    {
        [EnumMember]
        Hotlist = 0,
        [EnumMember]
        Overtime = 1,
        [EnumMember]
        Permit = 2,
        [EnumMember]
        SharedPermit = 3,
    }

    /// <summary>
    /// HitUserAction enumerated values
    /// </summary>
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "HitUserAction", Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Synergis.Common.Enumerations")]
    public enum HitUserAction
    {
        [EnumMember]
        NotEnforced = 0,
        [EnumMember]
        Accepted = 1,
        [EnumMember]
        Rejected = 2,
        [EnumMember]
        None = 3,
        [EnumMember]
        Enforced = 4,
    }

    /// <summary>
    /// CameraOrientationType enumerated values
    /// </summary>
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [Flags]
    [DataContract(Name = "CameraOrientationType", Namespace = "http://schemas.datacontract.org/2004/07/QualaZo.Common.Utilities.EnumUtility")]
    public enum CameraOrientationType
    {
        [EnumMember]
        Right = 0,
        [EnumMember]
        Left = 1,
        [EnumMember]
        None = 2,
        [EnumMember]
        FrontCenter = 3,
        [EnumMember]
        RearLeft = 4,
        [EnumMember]
        RearRight = 5,
        [EnumMember]
        RearCenter = 6,
    }

    /// <summary>
    /// DataType enumerated values
    /// </summary>
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "DataType", Namespace = "http://schemas.datacontract.org/2004/07/QualaZo.Common.Objects.LpmService")]
    public enum DataType
    {
        [EnumMember]
        Zones = 0,
        [EnumMember]
        PatrollerSettings = 1,
        [EnumMember]
        MatcherSettings = 2,
        [EnumMember]
        Users = 3,
        [EnumMember]
        HotlistIds = 4,
        [EnumMember]
        PermitListIds = 5,
        [EnumMember]
        Delta = 6,
    }

    /// <summary>
    /// FailureReason enumerated values
    /// </summary>
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [DataContract(Name = "FailureReason", Namespace = "http://schemas.datacontract.org/2004/07/QualaZo.Common.Objects.LpmService")]
    public enum FailureReason
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        DatabaseDown = 1,
        [EnumMember]
        ConversionError = 2,
        [EnumMember]
        MissingSoftwareVersion = 3,
        [EnumMember]
        SourceEntityNotRecognized = 4,
    }

    /// <summary>
    /// LprUnitCapabilities bit-flags values
    /// </summary>
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [Flags]
    [DataContract(Name = "LprUnitCapabilities", Namespace = "http://schemas.datacontract.org/2004/07/QualaZo.Common.Objects.LpmService")]
    public enum LprUnitCapabilities
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        IgnoresReboot = 1,
        [EnumMember]
        SupportsBackgroundSubstraction = 2,
        [EnumMember]
        CanReboot = 4,
    }

    /// <summary>
    /// PatrollerSubtype bit-flags values
    /// </summary>
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    [Flags]
    [DataContract(Name = "PatrollerSubtype", Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Sentinel.Common.Config.Enumerations")]
    public enum PatrollerSubtype : byte
    {
        [EnumMember]
        Legacy = 1,
        [EnumMember]
        SupportsMapInfo = 2,
        [EnumMember]
        LawEnforcement = 4,
        [EnumMember]
        CityParkingEnforcement = 8,
        [EnumMember]
        UniversityParkingEnforcement = 16,
        [EnumMember]
        Ghost = 32,
        [EnumMember]
        MobileLicensePlateInventory = 64,
        [EnumMember]
        Simulator = 128,
        [EnumMember]
        Motoscan = 96,
        [EnumMember]
        ParkingEnforcementLight = 48,
    }
}
