using System;
using System.Collections.Generic;
using System.IO;
using Lantedor.Configuration.Core;

namespace Lantedor.Utils
{
    /// <summary>
    /// Single static class to handle all knowledge of Lantedor assembly versions.
    /// </summary>
    public static class LantedorAssemblyVersioning {
        /// <summary>
        /// Hard root to multiversion helper asembly paths.  
        /// Prefer <see cref="GetMultiversionPath"/>, which should extract version and return relevant path
        /// </summary>
        private static readonly string s_multiversionsRoot;

        /// <summary>
        /// Known mappings from SecurityCenter versions to Lantedor assembly versions.
        /// </summary>
        public static readonly IReadOnlyDictionary<Version, Version> KnownScToLantedorVersionMappings;

        /// <summary>
        /// Known mappings from Lantedor assembly versions to SecurityCenter versions.
        /// </summary>
        public static readonly IReadOnlyDictionary<Version, Version> KnownLantedorToScVersionMappings;

        /// <summary>
        /// Version of the current Lantedor assembly.
        /// </summary>
        public static readonly Version CurrentLantedorVersion;

        /// <summary>
        /// Version of the current SecurityCenter binaries.
        /// </summary>
        public static readonly Version CurrentSecurityCenterVersion;

        private static readonly Version FiveThreeLantedor = new Version(10, 0, 0, 0);
        private static readonly Version FiveThreeSynergis = new Version(5, 3, 0, 0);

        #region AppDomain switching related stuff
        private const string LantedorVersionAppDomainKey = "LANTEDOR_CURRENT_PROCESS_VERSION";

        /// <summary>
        /// Returns whether the current domain hosts a newer version of this assembly.
        /// If so, the target version of Lantedor is this one.
        /// </summary>
        private static bool? s_isInBackward;
        #endregion

        static LantedorAssemblyVersioning()
        {
            s_multiversionsRoot = Path.Combine(Utilities.GetCurrentProcessBinariesPath(), "MultiversionAssemblies");

            CurrentLantedorVersion = typeof(LantedorAssemblyVersioning).Assembly.GetName().Version;
            CurrentSecurityCenterVersion = ConvertLantedorVersionToSc(CurrentLantedorVersion);

            var scToLantedor = new Dictionary<Version, Version>();
            var lantedorToSc = new Dictionary<Version, Version>();
            for (int minor = 0; minor <= CurrentSecurityCenterVersion.Minor; minor++)
            {
                var scVersion = new Version(5, minor, 0, 0);
                var lantedorVersion = ConvertScToLantedorVersion(scVersion);
                scToLantedor[scVersion] = lantedorVersion;
                lantedorToSc[lantedorVersion] = scVersion;
            }

            KnownScToLantedorVersionMappings = scToLantedor;
            KnownLantedorToScVersionMappings = lantedorToSc;
        }

        /// <summary>
        /// Converts Lantedor version nummber to SC version number.
        /// </summary>
        public static Version ConvertLantedorVersionToSc(Version version)
        {
            if (version < FiveThreeLantedor)
                return version;
            if (version == FiveThreeLantedor)
                return FiveThreeSynergis;
            return new Version(version.Major - 5, version.Minor, 0, 0);
        }

        /// <summary>
        /// Converts SC version number to Lantedor version number.
        /// </summary>
        public static Version ConvertScToLantedorVersion(Version version)
        {
            if (version < FiveThreeSynergis)
                return version;
            if (version == FiveThreeSynergis)
                return FiveThreeLantedor;
            return new Version(version.Major + 5, version.Minor, 0, 0);
        }


        /// <summary>
        /// Initializes the appdomain if it's not set yet.
        /// </summary>
        public static void InitializeAppDomain()
        {
            if (AppDomain.CurrentDomain.GetData(LantedorVersionAppDomainKey) != null)
                return;
            AppDomain.CurrentDomain.SetData(LantedorVersionAppDomainKey, CurrentSecurityCenterVersion.ToString());
        }

        /// <summary>
        /// Gets the multiversion path for the specified version. Must be in SC format, i.e. (5,1,0,0) instead of (6,1,0,0)
        /// </summary>
        public static string GetMultiversionPath(Version scVersion)
        {
            return Path.Combine(s_multiversionsRoot, scVersion.ToString());
        }

        /// <summary>
        /// Returns whether the current domain hosts a newer version of this assembly.
        /// If so, the target version of Lantedor is this one.
        /// </summary>
        public static bool IsLoadedInBackward()
        {
            if (!s_isInBackward.HasValue)
            {
                InitializeAppDomain();
                s_isInBackward = (new Version((string)AppDomain.CurrentDomain.GetData(LantedorVersionAppDomainKey))
                    > CurrentSecurityCenterVersion);
            }
            return s_isInBackward.Value;
        }

        /// <summary>
        /// Initializes helpers so that they work with multiversion.
        /// </summary>
        public static void InitializeForMultiversion()
        {
            // nothing to do in forward
            if (IsLoadedInBackward())
                return;

            // initiaizes mapping to find legacy config file locations.
            foreach (var mapping in KnownScToLantedorVersionMappings)
            {
                var scVersion = mapping.Key;
                var lantedorVersion = mapping.Value;
                if (scVersion >= CurrentSecurityCenterVersion)
                    continue;

                var configLocation = Path.Combine(GetMultiversionPath(scVersion), "ConfigurationFiles");
                ConfigurationManager.OverrideConfigurationPathForLantedorVersion(lantedorVersion, configLocation);
            }
        }
    }
}
