/*
 * Serves remote configuration requests for the plate reader: one operation reports the unit's
 * hardware and extension state, the other asks to switch to a named extension version. Both
 * operations reload the user configuration from disk on every call to find the extension currently
 * selected. LoadExtension checks the request against that selection and the SharpExtensions
 * catalogue. It then hands the actual load to the plate reader manager on a thread-pool thread, so
 * the caller is answered before loading finishes. SayHello combines the injected hardware
 * configuration, a short-lived HAL connection and the manager's currently loaded extension into
 * one reply.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.PlateReader.Contracts.Data;
using Lantedor.LicensePlateManagement.PlateReader.Contracts.Service;
using Lantedor.Sharp.Hal.Factory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// With InstanceContextMode.Single, one instance serves every call, so the two readonly fields
    /// are shared across calls and all other state stays in locals. UseSynchronizationContext =
    /// false lets calls run on WCF threads instead of being marshalled to a captured context.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                     UseSynchronizationContext = false,
                     Namespace = "http://www.vendor.example/QualaZo")]
    internal class PrConfigurationService : IPrConfigurationService
    {
        private readonly HardwareConfiguration m_hardwareConfiguration;
        private readonly IPlateReaderManager m_manager;

        /// <summary>
        /// Neither argument is checked for null. SayHello skips all hardware fields when hwConfig
        /// is null, but both operations dereference the manager.
        /// </summary>
        public PrConfigurationService(IPlateReaderManager manager, HardwareConfiguration hwConfig)
        {
            m_manager = manager;
            m_hardwareConfiguration = hwConfig;
        }

        #region IPrConfigurationService API

        /// <summary>
        /// Returns true at once when a non-auto selection exactly matches the request. Under an
        /// Auto selection it returns whether the load was queued, not whether it succeeded. Every
        /// refusal is a FaultException, so the client receives the message text.
        /// </summary>
        public bool LoadExtension(string name, string version)
        {
            Log.LogInformation("Plate Reader", $"Sharp Configuration service processing request to load extension '{name}' version '{version}'");

            var fileSystem = new FileSystem();
            var config = UserConfiguration.Load(fileSystem);
            var current = config.CurrentExtension.GetExtension();

            try
            {
                // The order of checks matters: a missing selection is rejected first, then a
                // non-auto one, and only an Auto selection reaches the name and catalogue checks.
                if ((current == null) || (current.Type == ExtensionType.None))
                    throw new FaultException($"LoadExtension operation ignored. No extension currently loaded.");

                if (!current.IsAuto)
                {
                    // string.Equals is an ordinal, case-sensitive comparison, so "abc" does not
                    // match "ABC"; an exact match returns without queueing any load.
                    if (current.Name.Equals(name) && current.Version.Equals(version))
                        return true;

                    throw new FaultException($"LoadExtension operation ignored. Please select an 'Auto' extension or the specific '{name} - {version}' extension in the Sharp portal to use this operation.");
                }

                //Current extension is auto
                if (!current.Name.Equals(name))
                    throw new FaultException($"Current extension is '{current.Name} - {current.Version}'. Ignoring request to switch to '{name} - {version}'. When using auto-configuration extension, the requested extension must have the same name.");

                // The name already equals current.Name here, so this lookup effectively checks
                // that this name exists with the requested version.
                var reqExt = SharpExtensions.Extensions.Where(ex => { return ex.Name.Equals(name) && ex.Version.Equals(version); }).FirstOrDefault();
                if (reqExt == null)
                    throw new FaultException($"Extension name '{name}' and/or version '{version}' are unknown. Use SayHello() operation for a list of supported extensions.");
            }
            catch (FaultException ex)
            {
                // Each refusal is logged here and rethrown unchanged, so the fault still reaches
                // the client.
                Log.LogInformation("Plate Reader", $"{ex.Message}");
                throw;
            }

            // Any exception thrown by m_manager.LoadExtension happens on the pool thread and is
            // never reported back to this caller.
            return ThreadPool.QueueUserWorkItem(delegate
            {
                m_manager.LoadExtension(name, version);
            });
        }

        /// <summary>
        /// When no hardware configuration was supplied, the hardware fields of PrHello keep their
        /// defaults and only the extension fields below are filled.
        /// </summary>
        public PrHello SayHello()
        {
            Log.LogInformation("Plate Reader", "Sharp Configuration service processing request to say hello");
            var hello = new PrHello();

            if (m_hardwareConfiguration != null)
            {
                hello.HasGps = m_hardwareConfiguration.HasGps;
                hello.Inputs = 0;
                hello.Relays = 0;

                // Opens a HAL connection on each call and disposes it at the end of the block. A
                // null name array leaves the matching count at 0.
                using (var halClient = HalClientFactory.CreateAndConnect())
                {
                    var inputNames = halClient.GetAuxInputNames();
                    var relayNames = halClient.GetRelaysNames();
                    if (inputNames != null)
                    {
                        hello.Inputs = inputNames.Length;
                    }

                    if (relayNames != null)
                    {
                        hello.Relays = relayNames.Length;
                    }
                }

                hello.Illuminator = "";
                // For example, a wavelength of 850 with the Hp model gives "850 nm | HP"; a
                // wavelength of zero or less leaves the text empty.
                if (m_hardwareConfiguration.IlluminatorWavelength > 0)
                {
                    var illuminator = new StringBuilder();
                    illuminator.AppendFormat("{0} nm", m_hardwareConfiguration.IlluminatorWavelength);
                    if (m_hardwareConfiguration.IlluminatorModel == IlluminatorModel.Hp)
                    {
                        illuminator.Append(" | HP");
                    }

                    hello.Illuminator = illuminator.ToString();
                }

                hello.Lens = "";
                if (m_hardwareConfiguration.SharpCameras != null)
                {
                    var lenses = new StringBuilder();
                    foreach (SharpCamera camera in m_hardwareConfiguration.SharpCameras)
                    {
                        // Cameras with any other purpose hit continue, which skips the rest of the
                        // foreach body, so they add nothing. For example, one LPR camera and one
                        // context camera build "LPR: a, Context: b, ".
                        switch (camera.CameraPurpose)
                        {
                            case CameraPurpose.Lpr: lenses.Append("LPR:"); break;
                            case CameraPurpose.Context: lenses.Append("Context:"); break;
                            default: continue;
                        }

                        lenses.Append(" ");
                        CameraLensInfo lensInfo = new CameraLensInfo(camera.Lens);
                        lenses.Append(lensInfo.FriendlyName);
                        lenses.Append(", ");
                    }

                    // Cuts the trailing ", " from the last entry; when no camera matched, the
                    // length is 0 and Lens stays empty.
                    if (lenses.Length >= 2)
                        hello.Lens = lenses.ToString(0, lenses.Length - 2);
                }

                hello.Name = Environment.MachineName;
                hello.SerialNumber = m_hardwareConfiguration.SerialNumber;
                hello.Type = m_hardwareConfiguration.HardwareName;

                // The sensor names are upper-cased and appended to the hardware name, for example
                // "Name - X + Y" when both sensor types are set.
                if (m_hardwareConfiguration.LprSensorType != SensorType.None)
                    hello.Type += string.Format(" - {0}", m_hardwareConfiguration.LprSensorType.ToString().ToUpper());

                if (m_hardwareConfiguration.ContextSensorType != SensorType.None)
                    hello.Type += string.Format(" + {0}", m_hardwareConfiguration.ContextSensorType.ToString().ToUpper());
            }

            // These defaults stand when no extension is selected: commands are ignored, nothing is
            // reported as loaded and the supported list is empty.
            hello.IgnoresCommands = true;
            hello.ExtensionLoaded = false;
            hello.ExtensionLoadedInfo = null;

            var fileSystem = new FileSystem();
            var config = UserConfiguration.Load(fileSystem);

            var ext = config.CurrentExtension.GetExtension();
            hello.SupportedExtensions = new List<PrExtension>();
            if (ext != null)
            {
                // Matches LoadExtension, which acts only under an Auto selection; any other
                // selection is reported as ignoring commands.
                hello.IgnoresCommands = !ext.IsAuto;

                hello.ExtensionLoadedInfo = null;
                // ExtensionLoaded reflects the manager's live state, which can differ from the
                // selection read from disk.
                if (m_manager.LoadedExtension != null)
                {
                    hello.ExtensionLoaded = true;
                    hello.ExtensionLoadedInfo = new PrExtension() { Name = m_manager.LoadedExtension.Name, Version = m_manager.LoadedExtension.Version };
                }
                else
                    hello.ExtensionLoaded = false;

                if (!hello.IgnoresCommands)
                {
                    // Lists the non-auto catalogue entries that share the selected extension's
                    // Type. Only Auto selections get a non-empty list.
                    var validExtensions = SharpExtensions.Extensions.Where(e => e.Type.Equals(ext.Type)).Where(e => !e.IsAuto);
                    foreach (var validExt in validExtensions)
                    {
                        hello.SupportedExtensions.Add(new PrExtension() { Name = validExt.Name, Version = validExt.Version });
                    }
                }

            }

            Log.LogInformation("Plate Reader", $"Sharp Configuration service answers hello: {hello.Name}, {hello.Type}, {hello.SerialNumber}");
            return hello;
        }

        #endregion
    }
}
