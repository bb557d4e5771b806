namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="PatrollerInfo", Namespace="http://schemas.datacontract.org/2004/07/QualaZo.Common.Objects.LpmService")]
    public partial class PatrollerInfo : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string IPAddressField;
        
        private System.DateTime LastPatrollerNameUpdatedField;
        
        private PatrollerLprUnitInfo[] LprUnitsField;
        
        private string MachineNameField;
        
        private System.Guid PatrollerIdField;
        
        private string PatrollerNameField;
        
        private PatrollerSubtype PatrollerTypeField;
        
        private PrivacyDataSettings PrivacySettingsField;
        
        private string SoftwareVersionField;
        
        private string TimeZoneIdField;
        
        /// <summary>
        ///Gets or sets the structure containing extra data.
        ///</summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the IPAddress.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string IPAddress {
            get {
                return this.IPAddressField;
            }
            set {
                this.IPAddressField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the LastPatrollerNameUpdated.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime LastPatrollerNameUpdated {
            get {
                return this.LastPatrollerNameUpdatedField;
            }
            set {
                this.LastPatrollerNameUpdatedField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the LprUnits.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public PatrollerLprUnitInfo[] LprUnits {
            get {
                return this.LprUnitsField;
            }
            set {
                this.LprUnitsField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the MachineName.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MachineName {
            get {
                return this.MachineNameField;
            }
            set {
                this.MachineNameField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the PatrollerId.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public System.Guid PatrollerId {
            get {
                return this.PatrollerIdField;
            }
            set {
                this.PatrollerIdField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the PatrollerName.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PatrollerName {
            get {
                return this.PatrollerNameField;
            }
            set {
                this.PatrollerNameField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the PatrollerType.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public PatrollerSubtype PatrollerType {
            get {
                return this.PatrollerTypeField;
            }
            set {
                this.PatrollerTypeField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the PrivacySettings.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public PrivacyDataSettings PrivacySettings {
            get {
                return this.PrivacySettingsField;
            }
            set {
                this.PrivacySettingsField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the SoftwareVersion.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SoftwareVersion {
            get {
                return this.SoftwareVersionField;
            }
            set {
                this.SoftwareVersionField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the TimeZoneId.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TimeZoneId {
            get {
                return this.TimeZoneIdField;
            }
            set {
                this.TimeZoneIdField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="PrivacyDataSettings", Namespace="http://schemas.datacontract.org/2004/07/Lantedor.Synergis.Common.Interfaces.Xm" +
        "lBusinessObject")]
    public partial class PrivacyDataSettings : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private bool ContextImageField;
        
        private bool LicensePlateImageField;
        
        private bool LicensePlateNumberField;

        private bool TireImageField;
        
        /// <summary>
        ///Gets or sets the structure containing extra data.
        ///</summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the ContextImage.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ContextImage {
            get {
                return this.ContextImageField;
            }
            set {
                this.ContextImageField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the LicensePlateImage.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool LicensePlateImage {
            get {
                return this.LicensePlateImageField;
            }
            set {
                this.LicensePlateImageField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the LicensePlateNumber.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool LicensePlateNumber {
            get {
                return this.LicensePlateNumberField;
            }
            set {
                this.LicensePlateNumberField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the TireImage.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool TireImage {
            get {
                return this.TireImageField;
            }
            set {
                this.TireImageField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="PatrollerLprUnitInfo", Namespace="http://schemas.datacontract.org/2004/07/QualaZo.Common.Objects.LpmService")]
    public partial class PatrollerLprUnitInfo : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string FirmawareVersionField;
        
        private System.Collections.Generic.Dictionary<string, CameraOrientationType> LprCamerasOrientationsField;
        
        private string SoftwareVersionField;
        
        /// <summary>
        ///Gets or sets the structure containing extra data.
        ///</summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the FirmawareVersion.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FirmawareVersion {
            get {
                return this.FirmawareVersionField;
            }
            set {
                this.FirmawareVersionField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the LprCamerasOrientations.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<string, CameraOrientationType> LprCamerasOrientations {
            get {
                return this.LprCamerasOrientationsField;
            }
            set {
                this.LprCamerasOrientationsField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the SoftwareVersion.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SoftwareVersion {
            get {
                return this.SoftwareVersionField;
            }
            set {
                this.SoftwareVersionField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="PositionData", Namespace="http://schemas.datacontract.org/2004/07/QualaZo.Common.Objects.LpmService")]
    public partial class PositionData : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private double HeadingField;
        
        private System.Guid PositionIdField;
        
        private double SpeedField;
        
        private System.DateTime TimestampUtcField;
        
        private double XField;
        
        private double YField;
        
        /// <summary>
        ///Gets or sets the structure containing extra data.
        ///</summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the Heading.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double Heading {
            get {
                return this.HeadingField;
            }
            set {
                this.HeadingField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the PositionId.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid PositionId {
            get {
                return this.PositionIdField;
            }
            set {
                this.PositionIdField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the Speed.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double Speed {
            get {
                return this.SpeedField;
            }
            set {
                this.SpeedField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the TimestampUtc.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime TimestampUtc {
            get {
                return this.TimestampUtcField;
            }
            set {
                this.TimestampUtcField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the X.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double X {
            get {
                return this.XField;
            }
            set {
                this.XField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the Y.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double Y {
            get {
                return this.YField;
            }
            set {
                this.YField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="HitData", Namespace="http://schemas.datacontract.org/2004/07/QualaZo.Common.Objects.LpmService" +
        "")]
    public partial class HitData : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string AttributesXmlField;
        
        private string DisplayPlateNumberField;
        
        private System.Nullable<bool> HasValidWatermarkField;
        
        private System.Guid HitIdField;
        
        private HitType HitTypeField;
        
        private HitUserAction HitUserActionField;
        
        private PatrollerReadData Read1Field;
        
        private PatrollerReadData Read2Field;
        
        private string RejectReasonField;
        
        private System.Guid RuleIdField;
        
        private System.DateTime TimestampUtcField;
        
        /// <summary>
        ///Gets or sets the structure containing extra data.
        ///</summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the AttributesXml.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AttributesXml {
            get {
                return this.AttributesXmlField;
            }
            set {
                this.AttributesXmlField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the DisplayPlateNumber.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DisplayPlateNumber {
            get {
                return this.DisplayPlateNumberField;
            }
            set {
                this.DisplayPlateNumberField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the HasValidWatermark.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<bool> HasValidWatermark {
            get {
                return this.HasValidWatermarkField;
            }
            set {
                this.HasValidWatermarkField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the HitId.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid HitId {
            get {
                return this.HitIdField;
            }
            set {
                this.HitIdField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the HitType.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public HitType HitType {
            get {
                return this.HitTypeField;
            }
            set {
                this.HitTypeField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the HitUserAction.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public HitUserAction HitUserAction {
            get {
                return this.HitUserActionField;
            }
            set {
                this.HitUserActionField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the Read1.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public PatrollerReadData Read1 {
            get {
                return this.Read1Field;
            }
            set {
                this.Read1Field = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the Read2.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public PatrollerReadData Read2 {
            get {
                return this.Read2Field;
            }
            set {
                this.Read2Field = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the RejectReason.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RejectReason {
            get {
                return this.RejectReasonField;
            }
            set {
                this.RejectReasonField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the RuleId.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid RuleId {
            get {
                return this.RuleIdField;
            }
            set {
                this.RuleIdField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the TimestampUtc.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime TimestampUtc {
            get {
                return this.TimestampUtcField;
            }
            set {
                this.TimestampUtcField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="PatrollerReadData", Namespace="http://schemas.datacontract.org/2004/07/QualaZo.Common.Objects.LpmService")]
    public partial class PatrollerReadData : ReadData {
        
        private CameraOrientationType CameraOrientationField;
        
        private int CivicNumberField;
        
        private bool IsEditedReadField;
        
        private bool IsManualEntryField;
        
        private bool IsProtectedField;
        
        private System.Guid LotIdField;
        
        private byte[] OverviewOrTireImageField;
        
        private System.Guid PermitIdField;
        
        private PositionData PositionDataField;
        
        private System.Guid RuleIdField;
        
        private string StreetNameField;
        
        private System.Guid UserIdField;
        
        /// <summary>
        ///Gets or sets the CameraOrientation.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public CameraOrientationType CameraOrientation {
            get {
                return this.CameraOrientationField;
            }
            set {
                this.CameraOrientationField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the CivicNumber.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int CivicNumber {
            get {
                return this.CivicNumberField;
            }
            set {
                this.CivicNumberField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the IsEditedRead.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsEditedRead {
            get {
                return this.IsEditedReadField;
            }
            set {
                this.IsEditedReadField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the IsManualEntry.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsManualEntry {
            get {
                return this.IsManualEntryField;
            }
            set {
                this.IsManualEntryField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the IsProtected.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsProtected {
            get {
                return this.IsProtectedField;
            }
            set {
                this.IsProtectedField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the LotId.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid LotId {
            get {
                return this.LotIdField;
            }
            set {
                this.LotIdField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the OverviewOrTireImage.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] OverviewOrTireImage {
            get {
                return this.OverviewOrTireImageField;
            }
            set {
                this.OverviewOrTireImageField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the PermitId.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid PermitId {
            get {
                return this.PermitIdField;
            }
            set {
                this.PermitIdField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the PositionData.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public PositionData PositionData {
            get {
                return this.PositionDataField;
            }
            set {
                this.PositionDataField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the RuleId.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid RuleId {
            get {
                return this.RuleIdField;
            }
            set {
                this.RuleIdField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the StreetName.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string StreetName {
            get {
                return this.StreetNameField;
            }
            set {
                this.StreetNameField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the UserId.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid UserId {
            get {
                return this.UserIdField;
            }
            set {
                this.UserIdField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ReadData", Namespace="http://schemas.datacontract.org/2004/07/QualaZo.Common.Objects.LpmServic" +
        "e")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy.LprUnitReadData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(global::Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy.PatrollerReadData))]
    public partial class ReadData : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string AnalyticsInfosField;
        
        private byte[] ContextImageField;
        
        private System.Nullable<bool> HasValidWatermarkField;
        
        private byte[] LprImageField;
        
        private string PlateNumberField;
        
        private System.Guid ReadIdField;
        
        private double SnappedXField;
        
        private double SnappedYField;
        
        private string StateField;
        
        private System.DateTime TimestampUtcField;
        
        private double XField;
        
        private double YField;
        
        /// <summary>
        ///Gets or sets the structure containing extra data.
        ///</summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the AnalyticsInfos.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AnalyticsInfos {
            get {
                return this.AnalyticsInfosField;
            }
            set {
                this.AnalyticsInfosField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the ContextImage.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] ContextImage {
            get {
                return this.ContextImageField;
            }
            set {
                this.ContextImageField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the HasValidWatermark.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<bool> HasValidWatermark {
            get {
                return this.HasValidWatermarkField;
            }
            set {
                this.HasValidWatermarkField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the LprImage.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] LprImage {
            get {
                return this.LprImageField;
            }
            set {
                this.LprImageField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the PlateNumber.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PlateNumber {
            get {
                return this.PlateNumberField;
            }
            set {
                this.PlateNumberField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the ReadId.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid ReadId {
            get {
                return this.ReadIdField;
            }
            set {
                this.ReadIdField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the SnappedX.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double SnappedX {
            get {
                return this.SnappedXField;
            }
            set {
                this.SnappedXField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the SnappedY.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double SnappedY {
            get {
                return this.SnappedYField;
            }
            set {
                this.SnappedYField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the State.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string State {
            get {
                return this.StateField;
            }
            set {
                this.StateField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the TimestampUtc.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime TimestampUtc {
            get {
                return this.TimestampUtcField;
            }
            set {
                this.TimestampUtcField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the X.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double X {
            get {
                return this.XField;
            }
            set {
                this.XField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the Y.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public double Y {
            get {
                return this.YField;
            }
            set {
                this.YField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="LprUnitReadData", Namespace="http://schemas.datacontract.org/2004/07/QualaZo.Common.Objects.Lp" +
        "mService")]
    public partial class LprUnitReadData : ReadData {
        
        private string LprDeviceNameField;
        
        private string LprUnitSerialNumberField;
        
        /// <summary>
        ///Gets or sets the LprDeviceName.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LprDeviceName {
            get {
                return this.LprDeviceNameField;
            }
            set {
                this.LprDeviceNameField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the LprUnitSerialNumber.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string LprUnitSerialNumber {
            get {
                return this.LprUnitSerialNumberField;
            }
            set {
                this.LprUnitSerialNumberField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="ConnectionResult", Namespace="http://schemas.datacontract.org/2004/07/QualaZo.Common.Obje" +
        "cts.LpmService")]
    public partial class ConnectionResult : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private SystemError ErrorField;
        
        private bool IsSuccessfulField;
        
        /// <summary>
        ///Gets or sets the structure containing extra data.
        ///</summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the Error.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SystemError Error {
            get {
                return this.ErrorField;
            }
            set {
                this.ErrorField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the IsSuccessful.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsSuccessful {
            get {
                return this.IsSuccessfulField;
            }
            set {
                this.IsSuccessfulField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="SystemError", Namespace="http://schemas.datacontract.org/2004/07/Lantedor.Synergis.Commo" +
        "n")]
    public partial class SystemError : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private ErrorType ErrorTypeField;
        
        private string ExceptionMessageField;
        
        private System.Guid GuidField;
        
        private System.Guid GuidParamField;
        
        private string[] ResourceArgumentsField;
        
        private int ResourceIdField;
        
        /// <summary>
        ///Gets or sets the structure containing extra data.
        ///</summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the ErrorType.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ErrorType ErrorType {
            get {
                return this.ErrorTypeField;
            }
            set {
                this.ErrorTypeField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the ExceptionMessage.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ExceptionMessage {
            get {
                return this.ExceptionMessageField;
            }
            set {
                this.ExceptionMessageField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the Guid.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid Guid {
            get {
                return this.GuidField;
            }
            set {
                this.GuidField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the GuidParam.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid GuidParam {
            get {
                return this.GuidParamField;
            }
            set {
                this.GuidParamField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the ResourceArguments.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] ResourceArguments {
            get {
                return this.ResourceArgumentsField;
            }
            set {
                this.ResourceArgumentsField = value;
            }
        }
        
        /// <summary>
        ///Gets or sets the ResourceId.
        ///</summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ResourceId {
            get {
                return this.ResourceIdField;
            }
            set {
                this.ResourceIdField = value;
            }
        }
    }
}
