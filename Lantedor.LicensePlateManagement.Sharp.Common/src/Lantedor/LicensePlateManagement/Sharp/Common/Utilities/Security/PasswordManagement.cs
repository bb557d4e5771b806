using System;
using System.IO;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Security
{
    /// <summary>
    /// The portal users' passwords, kept as digest HA1 lines in the file at Files.HA1Path.
    /// </summary>
    public static class PasswordManagement
    {
        /// <summary>
        /// Resets the passwords to the factory default by deleting the HA1 file.
        /// </summary>
        public static void DeletePassword()
        {
            var path = HardwareAbstractionFactory.Current.Files.HA1Path;
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                throw new PasswordManagementException($"Cannot delete the password file '{path}'.", exception);
            }
        }

        public class PasswordManagementException : Exception
        {
            public PasswordManagementException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
        }
    }
}
