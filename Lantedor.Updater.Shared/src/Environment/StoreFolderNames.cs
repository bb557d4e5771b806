/*
 * Maps application and update kinds to fixed folder-name strings through two lookup tables that
 * are filled once in the static constructor. Lookups by enum value return an empty string for
 * unmapped values. The ManifestMetadata overloads reject null and then forward the manifest's
 * application type or update type.
 */
namespace Lantedor.Updater.Shared.Environment
{
    using System;
    using System.Collections.Generic;
    using Lantedor.Updater.Shared.Communication.DataContracts;
    using Lantedor.Updater.Shared.Enumerations;
    
    public static class StoreFolderNames
    {
        #region Variables

        private static readonly IDictionary<ApplicationType, string> ApplicationFolders;
        private static readonly IDictionary<UpdateType, string> UpdateFolders;
        #endregion Variables

        #region Constructors

        /// <summary>
        /// The static constructor runs before any lookup, and nothing else writes to the tables, so
        /// they are read-only after this point.
        /// </summary>
        static StoreFolderNames()
        {
            ApplicationFolders = new Dictionary<ApplicationType, string>();
            UpdateFolders = new Dictionary<UpdateType, string>();

            ApplicationFolders.Add(ApplicationType.Patroller, "Patroller");
            ApplicationFolders.Add(ApplicationType.PlateReaderServer, "Plate Reader");
            ApplicationFolders.Add(ApplicationType.UpdaterService, "Updater Service");
            ApplicationFolders.Add(ApplicationType.SharpFirmware, "Sharp Firmware");
            ApplicationFolders.Add(ApplicationType.SharpOS, "SharpOS");

            UpdateFolders.Add(UpdateType.Hotfix, "Hotfix");
            // The folder name differs from the enum name: UpdateType.Release resolves to
            // "Upgrade".
            UpdateFolders.Add(UpdateType.Release, "Upgrade");
        }

        #endregion Constructors

        #region Methods

        public static string GetApplicationFolder(ApplicationType applicationType)
        {
            // An application type outside the five added entries gives an empty string instead of
            // a KeyNotFoundException.
            if (!ApplicationFolders.ContainsKey(applicationType))
            {
                return string.Empty;
            }
            else
            {
                return ApplicationFolders[applicationType];
            }
        }

        public static string GetApplicationFolder(ManifestMetadata manifestMetadata)
        {
            if (manifestMetadata == null)
            {
                // The null check comes before the manifest's ApplicationType is read.
                throw new ArgumentNullException("manifestMetadata");
            }

            return GetApplicationFolder(manifestMetadata.ApplicationType);
        }

        public static string GetUpdateFolder(UpdateType updateType)
        {
            // Only Hotfix and Release are mapped; any other update type gives an empty string.
            if (!UpdateFolders.ContainsKey(updateType))
            {
                return string.Empty;
            }
            else
            {
                return UpdateFolders[updateType];
            }
        }

        public static string GetUpdateFolder(ManifestMetadata manifestMetadata)
        {
            if (manifestMetadata == null)
            {
                throw new ArgumentNullException("manifestMetadata");
            }

            return GetUpdateFolder(manifestMetadata.UpdateType);
        }

        #endregion
    }
}
