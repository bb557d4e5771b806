using System;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.File
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to get a <see cref="Version"/> of a file.
    /// </summary>
    public class FileVersionRequest : IRequest<Version>
    {
        /// <summary>
        /// Full path of the file.
        /// </summary>
        public string Path { get; set; }
    }
}
