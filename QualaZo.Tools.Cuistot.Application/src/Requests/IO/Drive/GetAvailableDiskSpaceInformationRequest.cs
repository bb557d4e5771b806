using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.Drive
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to determine how much disk space is available.
    /// </summary>
    public class GetAvailableDiskSpaceInformationRequest : IRequest<long>
    {
        /// <summary>
        /// Location of the disk to examine.
        /// </summary>
        public string DiskPath { get; set; }
    }
}
