/*
 * A header that reads itself from a stream and reports its byte size.
 */
using System.IO;

namespace PcapReader.Headers
{
    public interface IGenericHeader
    {
        #region Properties

        uint Size { get; }

        #endregion

        #region Methods

        void Read(Stream stream);
        #endregion
    }
}
