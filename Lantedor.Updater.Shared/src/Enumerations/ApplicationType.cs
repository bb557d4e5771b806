/*
 * Names the kinds of application the updater handles, and the RollbackUpdate callback takes one to
 * say which application to roll back on the given hosts. Each member's EnumMember text matches its
 * name, so a data contract serializer writes that name rather than the number.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Enumerations
{    
    /// <summary>
    /// Represents the type of application that the updater supports
    /// This type is used when the updater sends/gets notifications
    /// from subscribers.
    /// </summary>
    [Flags]
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "Unsupported")]
    public enum ApplicationType
    {
        /// <summary>
        /// Allows the application to notifies the updater that it is a patroller that wants to be notify 
        /// of events that pertain to the updater.
        /// </summary>
        [EnumMember(Value = "Patroller")] Patroller,
        /// <summary>
        /// Allows the application to notifies the updater that it is an updater that wants to be notify 
        /// of events that pertain to the updater.
        /// </summary>
        [EnumMember(Value = "UpdaterService")] UpdaterService,
        /// <summary>
        /// Allows the application to notifies the updater that it is a PR service that wants to be notified 
        /// of events that pertain to the updater.
        /// </summary>
        [EnumMember(Value = "PlateReaderServer")] PlateReaderServer,
        /// <summary>
        /// Allows the application to notifies the updater that it is a firmware that wants to be notify 
        /// of events that pertain to the updater.
        /// </summary>
        [EnumMember(Value = "SharpFirmware")] SharpFirmware,
        /// <summary>
        /// Indicates that the updater does not support this application. 
        /// </summary>
        [EnumMember(Value = "Unsupported")]
        Unsupported,

        /// <summary>
        /// Takes the next implicit value, 5, after Unsupported at 4. Inserting a member above it
        /// would change this number for any peer that stores or exchanges the raw integer, so new
        /// members go after it.
        /// </summary>
        [EnumMember(Value = "SharpOS")] SharpOS,

        // Packages the web updater installs (their cache holds "<name>.bin").
        [EnumMember(Value = "HostWindows")] HostWindows,
        [EnumMember(Value = "PlateManager")] PlateManager,
        [EnumMember(Value = "FixedInstaller")] FixedInstaller
    }
}
