using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy
{
    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(WrapperName="GetDataRequest", WrapperNamespace="http://www.vendor.example/QualaZo/2013/05", IsWrapped=true)]
    public class GetDataRequest
    {
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=0)]
        public Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy.DataType DataType;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=1)]
        public bool ExpeditiveOnly;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=2)]
        public bool FirstGetSinceLogon;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=3)]
        public string HotlistHash;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=4)]
        public System.Guid HotlistId;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=5)]
        public System.Guid SenderId;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=6)]
        public Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy.TextParser TextParser;
        
        public GetDataRequest()
        {
        }
        
        public GetDataRequest(Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy.DataType DataType, bool ExpeditiveOnly, bool FirstGetSinceLogon, string HotlistHash, System.Guid HotlistId, System.Guid SenderId, Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy.TextParser TextParser)
        {
            this.DataType = DataType;
            this.ExpeditiveOnly = ExpeditiveOnly;
            this.FirstGetSinceLogon = FirstGetSinceLogon;
            this.HotlistHash = HotlistHash;
            this.HotlistId = HotlistId;
            this.SenderId = SenderId;
            this.TextParser = TextParser;
        }
    }
    
    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(WrapperName="GetDeltaRequest", WrapperNamespace="http://www.vendor.example/QualaZo/2013/05", IsWrapped=true)]
    public class GetDeltaRequest
    {
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=0)]
        public string FileHash;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=1)]
        public System.Guid Id;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=2)]
        public Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy.TextParser TextParser;
        
        public GetDeltaRequest()
        {
        }
        
        public GetDeltaRequest(string FileHash, System.Guid Id, Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy.TextParser TextParser)
        {
            this.FileHash = FileHash;
            this.Id = Id;
            this.TextParser = TextParser;
        }
    }
    
    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(WrapperName="KeepAlivePatrollerResponse", WrapperNamespace="http://www.vendor.example/QualaZo/2013/05", IsWrapped=true)]
    public class KeepAlivePatrollerResponse
    {
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=0)]
        public Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy.FailureReason FailureReason;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=1)]
        public bool Successful;
        
        public KeepAlivePatrollerResponse()
        {
        }
        
        public KeepAlivePatrollerResponse(Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy.FailureReason FailureReason, bool Successful)
        {
            this.FailureReason = FailureReason;
            this.Successful = Successful;
        }
    }
    
    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(WrapperName="GetSpecificPacketRequest", WrapperNamespace="http://www.vendor.example/QualaZo/2013/05", IsWrapped=true)]
    public class GetSpecificPacketRequest
    {
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=0)]
        public System.Guid Id;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=1)]
        public bool IsHotlistFile;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=2)]
        public bool IsXmlFile;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=3)]
        public int PacketNb;
        
        public GetSpecificPacketRequest()
        {
        }
        
        public GetSpecificPacketRequest(System.Guid Id, bool IsHotlistFile, bool IsXmlFile, int PacketNb)
        {
            this.Id = Id;
            this.IsHotlistFile = IsHotlistFile;
            this.IsXmlFile = IsXmlFile;
            this.PacketNb = PacketNb;
        }
    }
    
    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(WrapperName="GetSpecificDeltaPacketRequest", WrapperNamespace="http://www.vendor.example/QualaZo/2013/05", IsWrapped=true)]
    public class GetSpecificDeltaPacketRequest
    {
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=0)]
        public string FileHash;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=1)]
        public System.Guid Id;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=2)]
        public bool IsHotlistFile;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=3)]
        public int PacketNb;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=4)]
        public int TotalPacketNb;
        
        public GetSpecificDeltaPacketRequest()
        {
        }
        
        public GetSpecificDeltaPacketRequest(string FileHash, System.Guid Id, bool IsHotlistFile, int PacketNb, int TotalPacketNb)
        {
            this.FileHash = FileHash;
            this.Id = Id;
            this.IsHotlistFile = IsHotlistFile;
            this.PacketNb = PacketNb;
            this.TotalPacketNb = TotalPacketNb;
        }
    }

    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(WrapperName="ChangePatrollerUserPasswordRequest", WrapperNamespace="http://www.vendor.example/QualaZo/2013/05", IsWrapped=true)]
    public class ChangePatrollerUserPasswordRequest
    {
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=0)]
        public string NewPassword;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=1)]
        public System.Guid UserId;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=2)]
        public string OldPassword;
        
        public ChangePatrollerUserPasswordRequest()
        {
        }
        
        public ChangePatrollerUserPasswordRequest(string NewPassword, System.Guid UserId, string OldPassword)
        {
            this.NewPassword = NewPassword;
            this.UserId = UserId;
            this.OldPassword = OldPassword;
        }
    }

    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(WrapperName="ChangePatrollerUserPasswordResponse", WrapperNamespace="http://www.vendor.example/QualaZo/2013/05", IsWrapped=true)]
    public class ChangePatrollerUserPasswordResponse
    {
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=0)]
        public bool IsSuccessful;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=1)]
        public System.DateTime PasswordExpirationDate;
        
        public ChangePatrollerUserPasswordResponse()
        {
        }
        
        public ChangePatrollerUserPasswordResponse(bool IsSuccessful, System.DateTime PasswordExpirationDate)
        {
            this.IsSuccessful = IsSuccessful;
            this.PasswordExpirationDate = PasswordExpirationDate;
        }
    }
    
    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(WrapperName="Payload", WrapperNamespace="http://www.vendor.example/QualaZo/2013/05", IsWrapped=true)]
    public class Payload
    {
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=0)]
        public string Data;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=1)]
        public System.Guid Id;
        
        [MessageBodyMemberAttribute(Namespace="http://www.vendor.example/QualaZo/2013/05", Order=2)]
        public System.Version Version;
        
        public Payload()
        {
        }
        
        public Payload(string Data, System.Guid Id, System.Version Version)
        {
            this.Data = Data;
            this.Id = Id;
            this.Version = Version;
        }
    }
}
