using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Linq;

namespace Lantedor.Communication.Channels
{
    /// <summary>
    /// Custom WCF BodyWriter that buffers the message body so it can be written again.
    /// </summary>
    public sealed class BufferedBodyWriter : BodyWriter
    {
        private readonly XElement m_bodyBuffer;
        

        public BufferedBodyWriter(XmlReader reader) : base(true)
        {
            if (reader != null)
            {
                //We need to buffer the body content because the Body exposed by the message could be readonly.
                //Note that at this point we don't take the envelope neither the header.
                m_bodyBuffer = XElement.Load(reader.ReadSubtree());
            }
        }

        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            if (m_bodyBuffer == null)
            {
                return;
            }
            m_bodyBuffer.WriteTo(writer);
            writer.Flush();
        }
    }
}
