/*
 * Supplies the minimum version each reader component must report, as pairs of component key and
 * version string. GetRequirements keeps one cached list in static fields. It rebuilds the list
 * through InitializeRequirements only on the first call, or when the context sensor type differs
 * from the one the cache was built for. Only the two context camera entries depend on that sensor
 * type.
 */
using System.Collections.Generic;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    public static class MinimumFirmwareVersions
    {
        private const string AR0134MinVersion = "9222.4864";
        private const string AR0134PcbMinVersion = "1.0";
        private const string AR0135MinVersion = "1876.8704";
        private const string AR0135PcbMinVersion = "1.1";

        public class ComponentVersion
        {
            public string ComponentType { get; private set; }

            public string Version { get; private set; }

            internal ComponentVersion(string type, string version)
            {
                ComponentType = type;
                Version = version;
            }
        }

        /// <summary>
        /// Cached list returned by GetRequirements; callers share this same instance until the
        /// sensor type changes, so edits they make to it appear in later calls.
        /// </summary>
        private static List<ComponentVersion> s_requirements;

        /// <summary>
        /// Sensor type the cache was built for; its default value before the first build does not
        /// matter, because the null check on the list forces that build.
        /// </summary>
        private static SensorType s_requirementsSensorType;

        public static List<ComponentVersion> GetRequirements(SensorType contextSensorType)
        {
            if (s_requirements == null || s_requirementsSensorType != contextSensorType)
            {
                s_requirements = InitializeRequirements(contextSensorType);
                s_requirementsSensorType = contextSensorType;
            }

            return s_requirements;
        }

        private static List<ComponentVersion> InitializeRequirements(SensorType contextSensorType)
        {
            // For contextSensorType Ar0135Color the context camera rows take the AR0135 PCB and
            // CMOS constants, and for any other value the AR0134 ones; the LPR camera rows use
            // AR0135 in every case.
            var minimumVersions = new List<ComponentVersion>
            {
                new ComponentVersion("FpgaMon_Fpga_FirmVersion", "1.7.2457"),
                new ComponentVersion("FpgaMon_Fpga_PcbVersion", "0.1"),
                new ComponentVersion("Cmui_Cpu_PcbVersion", "0.0"),
                new ComponentVersion("Cmui_Cmu_FirmVersion", "1.6.2463.0"),
                new ComponentVersion("Cmui_Pmu_RunningFirmVersion", "1.2.2448.0"),
                new ComponentVersion("Hal_Hal_FirmVersion", "12.2.123.0"),
                new ComponentVersion("System_QuaneVikDrvr_FirmVersion", "12.2.0.19"),
                new ComponentVersion("System_CmuDrvr_FirmVersion", "12.2.0.19"),
                new ComponentVersion("System_FpgaFlashDrvr_FirmVersion", "12.0.0.25"),
                new ComponentVersion("System_Bios_FirmVersion", "1.1.0"),
                new ComponentVersion("System_WinPCap_FirmVersion", "4.1.0.2980"),
                new ComponentVersion("Evoi_LprCam_PcbVersion", AR0135PcbMinVersion),
                new ComponentVersion("Evoi_LprCam_CmosVersion", AR0135MinVersion),
                new ComponentVersion("Evoi_CtxCam_PcbVersion", contextSensorType == SensorType.Ar0135Color ? AR0135PcbMinVersion : AR0134PcbMinVersion),
                new ComponentVersion("Evoi_CtxCam_CmosVersion", contextSensorType == SensorType.Ar0135Color ? AR0135MinVersion : AR0134MinVersion),
            };

            return minimumVersions;
        }


    }
}
