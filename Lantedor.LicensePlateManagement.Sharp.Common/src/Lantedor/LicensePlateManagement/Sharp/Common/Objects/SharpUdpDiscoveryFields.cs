/*
 * Holds the string pieces of UDP discovery messages: the request and response tokens, the field
 * separator and the short prefixes that tag each field of a response.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects
{
    /// <summary>
    /// Fields shared through UDP Discovery messages.
    /// </summary>
    public static class SharpUdpDiscoveryFields
    {
        public const string DiscoveryMessageRequest = "AVUnitReq";
        public const string DiscoveryMessageResponse = "AVUnitResp";

        public const string FieldSeparator = "|";
        public const string ExtensionFieldPrefix = "X:";
        public const string FirmwareVersionFieldPrefix = "FW:";
        public const string SoftwareVersionFieldPrefix = "SW:";
        public const string MachineNameFieldPrefix = "N:";
        /// <summary>
        /// Every prefix ends in a colon, so none is a leading part of another; for example "S:"
        /// does not match "SW:1.0" because the second character differs.
        /// </summary>
        public const string SerialFieldPrefix = "S:";
        public const string WcfPortFieldPrefix = "P:";
        public const string InstanceIdFieldPrefix = "ID:";
        public const string LprCamerasFieldPrefix = "LPR:";
        public const string TireCamerasFieldPrefix = "TIR:";
        public const string ContextCamerasFieldPrefix = "CON:";
        public const string OutputsFieldPrefix = "OR:";
    }
}
