/*
 * Finds the simulator's data folder and builds paths under it. On first use, the static
 * constructor sets the process's current directory to the executable's folder if that folder has a
 * SimulatorFiles subfolder. Otherwise it uses the shared program-data folder, if that folder has
 * one. Every path method starts from the current directory, and accessing any static member first
 * runs that switch. The class also holds content-type, line-break and HTTP method constants.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;

namespace Lantedor.UnitSimulator.Common
{
    public static class SimulatorHelper
    {
        public static readonly int MJpegFolderMaxInput = 2;

        public static readonly string ContentTypeMultipartText = "multipart/text";
        public static readonly string ContentTypeMultipartXMixedReplace = "multipart/x-mixed-replace";
        public static readonly string ContentTypeSeparator = ";";
        public static readonly string ContentTypeTextPlain = "text/plain";
        public static readonly string ContentTypeApplicationOctetStream = "application/octet-stream";

        public static readonly string CRLF = "\r\n";

        public const String GetHttpMethod = "GET";
        public const String PostHttpMethod = "POST";
        public static readonly String SimulatorFilesFolder = "SimulatorFiles";

        static SimulatorHelper()
        {
            // Only perform this during static constructor to avoid repeated calls
            DetectAndSetCurrentSimulatorFilesFolderLocation();
        }

        /// <summary>
        /// Returns the path of the directory of the application
        /// </summary>
        public static string GetApplicationPath()
        {
            // This returns the current directory, not the executable's location. If neither data
            // folder existed at startup, it is whatever directory the process was started in.
            return Directory.GetCurrentDirectory();
        }

        private static void DetectAndSetCurrentSimulatorFilesFolderLocation()
        {
            string executingFolderLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // CommonApplicationData is the machine-wide application data folder, shared by all
            // users.
            string programDataFolderLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lantedor_inc");

            // local files
            if (Directory.Exists(Path.Combine(executingFolderLocation, SimulatorFilesFolder)))
            {
                Directory.SetCurrentDirectory(executingFolderLocation);
                return;
            }

            // global files
            if (Directory.Exists(Path.Combine(programDataFolderLocation, SimulatorFilesFolder)))
            {
                Directory.SetCurrentDirectory(programDataFolderLocation);
            }
        }

        public static String GetConfigFileName()
        {
            // For example, if the current directory is C:\Sim, this returns
            // C:\Sim\SimulatorFiles\ConfigFiles\UnitConfigs.xml.
            return Path.Combine(GetConfigFilePath(), "UnitConfigs.xml");
        }

        public static string GetXslFileName()
        {
            return Path.Combine(GetConfigFilePath(), "defaultss.xsl");
        }

        public static string GetOVReadyFileName()
        {
            return Path.Combine(GetOVReadyPath(), "ovready.xml");
        }

        public static string GetOVReadyPath()
        {
            return Path.Combine(GetSimulatorFilePath(), "OVReady");
        }

        public static String GetConfigFilePath()
        {
            return Path.Combine(GetSimulatorFilePath(), "ConfigFiles");
        }

        public static String GetVideoFilePath()
        {
            return Path.Combine(GetSimulatorFilePath(), "VideoFiles");
        }

        public static String GetPluginsFilePath()
        {
            return Path.Combine(GetSimulatorFilePath(), "Plugins");
        }

        /// <summary>
        /// Returns the path of the simulator files directory
        /// </summary>
        public static String GetSimulatorFilePath()
        {
            return Path.Combine(GetApplicationPath(), SimulatorFilesFolder);
        }

        /// <summary>
        /// fullFilePath must be absolute, because Uri throws UriFormatException on a relative path.
        /// With C:\Sim as the current directory, C:\Sim\SimulatorFiles\a b.xml becomes
        /// "SimulatorFiles/a%20b.xml", with forward slashes and URI escaping. Paths outside the
        /// directory come back unchanged.
        /// </summary>
        public static String GetRelativeFilePath(String fullFilePath)
        {
            var fullFileUri = new Uri(fullFilePath);
            // The trailing separator makes the directory itself the base. Without it, the last
            // segment would be treated as a file name, and results would be computed from its
            // parent.
            var appUri = new Uri(GetApplicationPath() + "\\");

            if (!appUri.IsBaseOf(fullFileUri))
            {
                return fullFilePath;
            }

            return appUri.MakeRelativeUri(new Uri(fullFilePath)).ToString();
        }
    }
}
