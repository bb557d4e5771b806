/*
 * One file of the update bundle as the version report lists it: the component it belongs to, the
 * file, the version found in it and whether its SHA-1 matches the manifest.
 */
namespace Lantedor.Sharp.Firmware
{
    internal class NodeVersion
    {
        public string ComponentName { get; set; }

        public string FileName { get; set; }

        public string FileVersion { get; set; }

        public bool Valid { get; set; }
    }
}
