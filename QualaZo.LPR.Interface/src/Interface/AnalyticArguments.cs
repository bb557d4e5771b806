using System.Collections.Generic;

namespace QualaZo.LPR.Interface
{
    /// <summary>
    /// Holds the lpr and context images for one or more cameras.
    /// </summary>
    public class AnalyticArguments
    {
        public IReadOnlyList<CameraStateSnapshot> CameraStateSnapshot { get; }

        public AnalyticArguments(IReadOnlyList<CameraStateSnapshot> cameraStateSnapshot)
        {
            CameraStateSnapshot = cameraStateSnapshot;
        }

        /// <summary>
        /// Releases the references to the images in <see cref="CameraStateSnapshot"/>.
        /// </summary>
        public void ReleaseImages()
        {
            foreach (var stateSnapshot in CameraStateSnapshot)
            {
                stateSnapshot.Dispose();
            }
        }

        public override string ToString()
        {
            return CameraStateSnapshot?.Count > 0
                ? CameraStateSnapshot[0].ToString()
                : string.Empty;
        }
    }
}
