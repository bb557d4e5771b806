/*
 * Names one payload file of a package and whether it should be expanded; CheckPayload rejects an
 * entry that has no path.
 */
using System;
using System.IO;

namespace QualaZo.Tools.Cuistot.Domain.Models
{
    public class PackagePayloadModel
    {
        #region Properties

        public bool Expand { get; set; }

        public string Path { get; set; }
        #endregion Properties

        #region Methods

        public void CheckPayload()
        {
            // A path that is empty or only whitespace is rejected as well as a null one.
            if (string.IsNullOrWhiteSpace(Path))
            {
                throw new ArgumentNullException(nameof(Path), "Path cannot be null or empty.");
            }
        }
        #endregion Methods
    }
}
