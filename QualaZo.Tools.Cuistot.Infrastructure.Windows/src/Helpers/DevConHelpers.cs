using System;
using System.IO;
using QualaZo.Tools.Cuistot.Application.Windows.Enumerations;

// ReSharper disable InconsistentNaming
namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Helpers
{
    /// <summary>
    /// Helpers regarding utilitary devcon executable.
    /// </summary>
    public static class DevConHelpers
    {
        /// <summary>
        /// Gets the full path of the proper devcon executable based on the Operating System architecture.
        /// </summary>
        /// <returns>The full path to the proper devcon executable.</returns>
        public static string GetDevConPath(OsBitsPlatform osBitsPlatform, string baseExtractionPath)
        {
            switch (osBitsPlatform)
            {
                case OsBitsPlatform.X86:
                    return Path.Combine(baseExtractionPath, "x86_devcon.exe");
                case OsBitsPlatform.X64:
                    return Path.Combine(baseExtractionPath, "x64_devcon.exe");
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
