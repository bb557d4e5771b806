namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    public enum ConnectionState
    {
        /// <summary>
        /// The transport is not connected to Azure
        /// </summary>
        WaitingForConnection = 0,

        /// <summary>
        /// The transport is connected to Azure
        /// </summary>
        Connected = 1,

        /// <summary>
        /// There are no local authentication method defined (i.e. certificates or keys)
        /// </summary>
        NoLocalAuthentication = 2,

        /// <summary>
        /// Cannot connect to Azure
        /// </summary>
        Unreacheable = 3,

        /// <summary>
        /// The device ID that is registered on Azure was not found
        /// </summary>
        UnknownDevice = 4,

        /// <summary>
        /// Not authenticated to communicate with Azure
        /// </summary>
        Unauthorized = 5,

        /// <summary>
        /// Unknown error
        /// </summary>
        DisconnectedUnknownError = 6,

        /// <summary>
        /// Disconnected by user
        /// </summary>
        Disconnected = 7,

        /// <summary>
        /// No transport yet (the extension is not open)
        /// </summary>
        NotSet = 8,
    }
}
