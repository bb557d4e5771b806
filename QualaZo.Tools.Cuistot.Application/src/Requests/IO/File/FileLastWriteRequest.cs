using System;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.File
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to determine a file's last write time.
    /// </summary>
    public class FileLastWriteRequest : IRequest<DateTimeOffset>
    {
        /// <summary>
        /// Location of the file.
        /// </summary>
        public string Path { get; set; }
    }
}
