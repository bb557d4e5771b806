/*
 * Pairs a file name with its version text, both plain strings.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    public class FileVersion
    {
        #region Public Properties

        public string Name { get; set; }

        public string Version { get; set; }

        #endregion
    }
}
