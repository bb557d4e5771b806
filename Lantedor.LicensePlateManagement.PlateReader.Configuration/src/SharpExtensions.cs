using System;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// The extensions a unit can run; User.config names the current one by its Guid.
    /// </summary>
    public static class SharpExtensions
    {
        public static readonly Extension NoneExtension = new Extension(ExtensionType.None, string.Empty, Guid.Empty);

        public static readonly Extension PatrollerExtensionAuto = new Extension(ExtensionType.Patroller, Extension.AutoConfigurationVersion, new Guid("3c7d2f0a-5b1e-4e8a-9f61-0a2d4c6b8e01"), true);

        public static readonly Extension SecurityCenterExtensionAuto = new Extension(ExtensionType.SecurityCenter, Extension.AutoConfigurationVersion, new Guid("3c7d2f0a-5b1e-4e8a-9f61-0a2d4c6b8e02"));

        public static readonly Extension SecurityCenterExtension201309 = new Extension(ExtensionType.SecurityCenter, "201309", new Guid("3c7d2f0a-5b1e-4e8a-9f61-0a2d4c6b8e03"));

        public static readonly Extension FtpExtension = new Extension(ExtensionType.FTP, "1.0", new Guid("3c7d2f0a-5b1e-4e8a-9f61-0a2d4c6b8e04"));

        public static readonly Extension HttpExtension = new Extension(ExtensionType.HTTP, "1.0", new Guid("3c7d2f0a-5b1e-4e8a-9f61-0a2d4c6b8e05"));

        public static readonly Extension UploadToCloudExtension = new Extension(ExtensionType.UploadToCloud, "1.0", new Guid("3c7d2f0a-5b1e-4e8a-9f61-0a2d4c6b8e06"));

        public static readonly Extension SmartFusionExtension = new Extension(ExtensionType.SmartFusion, "1.0", new Guid("3c7d2f0a-5b1e-4e8a-9f61-0a2d4c6b8e07"), true);

        public static readonly Extension LpmProtocolExtension = new Extension(ExtensionType.LpmProtocol, "1.0", new Guid("3c7d2f0a-5b1e-4e8a-9f61-0a2d4c6b8e08"), true);

        /// <summary>
        /// The Patroller extension of the 2013-09 contracts.
        /// </summary>
        public static class PatrollerExtension201309
        {
            public static readonly Extension Extension = new Extension(ExtensionType.Patroller, "201309", new Guid("3c7d2f0a-5b1e-4e8a-9f61-0a2d4c6b8e09"), true);

            public static string Name => Extension.Name;

            public static string Version => Extension.Version;

            public static Guid Guid => Extension.Guid;
        }

        /// <summary>
        /// Every known extension.
        /// </summary>
        public static IEnumerable<Extension> Extensions => new[]
        {
            NoneExtension, PatrollerExtensionAuto, PatrollerExtension201309.Extension, SecurityCenterExtensionAuto, SecurityCenterExtension201309,
            FtpExtension, HttpExtension, UploadToCloudExtension, SmartFusionExtension, LpmProtocolExtension
        };

        /// <summary>
        /// The extension chosen for each type when only the type is asked for.
        /// </summary>
        public static IEnumerable<Extension> DefaultExtensions => new[]
        {
            NoneExtension, PatrollerExtension201309.Extension, SecurityCenterExtension201309, FtpExtension, HttpExtension, UploadToCloudExtension, SmartFusionExtension, LpmProtocolExtension
        };

        /// <summary>
        /// The extensions the user may choose from the portal.
        /// </summary>
        public static IEnumerable<Extension> UserSelectableExtensions => Extensions.Where(e => e.Type != ExtensionType.UploadToCloud);

        /// <summary>
        /// The extension with that Guid, or null.
        /// </summary>
        public static Extension GetExtension(this Guid guid)
        {
            return Extensions.FirstOrDefault(e => e.Guid == guid);
        }
    }
}
