using System;
using System.Reflection;
using PatrollerStandIn;
using PlateReaderTesting;

namespace PlateReaderServices.Tests
{
    /// <summary>
    /// The plate reader program started with the shipped User.config choosing one extension (by GUID) and its settings.
    /// </summary>
    public abstract class RunningPlateReader : PlateReaderProgram
    {
        protected RunningPlateReader(Guid extension, string extensionSettings)
        {
            // The program has an entry assembly (its version is the unit's software version; the Patroller extension
            // takes its endpoints from the program's config when there is one); the test domain has none: running an
            // exe in it gives it one.
            if (Assembly.GetEntryAssembly() == null)
            {
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(VehicleClient).Assembly.Location);
            }

            Start(18380, 18743, configuration =>
            {
                configuration.CurrentExtension = extension;
                configuration.Extension[extension] = extensionSettings;
            });
        }
    }
}
