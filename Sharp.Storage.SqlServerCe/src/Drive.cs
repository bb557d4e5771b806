using System;
using System.IO;

namespace Sharp.Storage.SqlServerCe
{
    public static class Drive
    {
        /// <summary>
        /// Used to turn byte counts into whole megabytes; 1 MB here is 1,048,576 bytes.
        /// </summary>
        private const int BytesInOneMb = 1024 * 1024;

        /// <summary>
        ///     Returns the available space of the drive holding the <paramref name="pPath" /> in MB.
        /// </summary>
        /// <param name="pPath">A path to a file or folder in the drive to check.</param>
        /// <returns>The available free space in MB.</returns>
        public static long AvailableSpace(string pPath)
        {
            try {
                string driveName = Path.GetPathRoot(Path.GetFullPath(pPath));

                // A root of null yields 0 MB, which callers read as too little space.
                if (driveName == null) return 0;

                DriveInfo[] d = DriveInfo.GetDrives();
                foreach (DriveInfo dr in d) {
                    if (dr.Name.ToUpper() == driveName.ToUpper())
                        return DriveSpaceFromBytesToMb(dr.AvailableFreeSpace);

                    // Special case for the C drive, the get full path ends with "C$/" which based on the MSDN
                    // is considered an invalid argument for the DriveSpaceFromBytesToMb, so we are matching it
                    // to the C drive when the share belongs to this machine
                    if (driveName.ToUpper().Contains("C$") && IsLocalShare(driveName) &&
                        dr.Name.ToUpper() == "C:\\")
                        return DriveSpaceFromBytesToMb(dr.AvailableFreeSpace);
                }

                // No matching drive also reports 0 MB, so an unknown drive blocks storing.
                return 0;
            }
            catch (Exception e) {
                // Only the message is kept; the original exception type and stack trace are lost.
                throw new Exception(e.Message);
            }
        }

        private static bool IsLocalShare(string pRoot)
        {
            string host = pRoot.TrimStart('\\', '/').Split('\\', '/')[0];
            return host == "." || host == "127.0.0.1" ||
                   host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                   host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        private static long DriveSpaceFromBytesToMb(long pBytes)
        {
            // Rounds down, so 1,572,864 bytes (1.5 MB) reports as 1 MB.
            return (long)Math.Floor((double)pBytes / BytesInOneMb);
        }
    }
}
