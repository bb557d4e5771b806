using System.Text;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.IO.File
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to read all file content.
    /// </summary>
    public class FileReadAllTextRequest : IRequest<string>
    {
        /// <summary>
        /// Location of the file.
        /// </summary>
        public string Path { get; set; }


        /// <summary>
        /// The character encoding to use.
        /// </summary>
        public Encoding Encoding { get; set; }
    }
}
