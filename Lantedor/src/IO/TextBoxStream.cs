/*
 * A memory stream whose Flush appends the bytes written since the previous flush, decoded as
 * ASCII, to a RichTextBox. _nOffset marks how much has already been sent, and after each flush the
 * position sits at the end, so later writes append.
 */
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Lantedor.IO
{
    public class TextBoxStream : MemoryStream
    {
        private RichTextBox _tbIntern;
        private int _nOffset;

        public TextBoxStream(RichTextBox in_tbTextBox)
        {
            _tbIntern = in_tbTextBox;
        }

        public override void Flush()
        {
            if (_tbIntern != null)
            {
                lock (this)
                {
                    var length = (int)(base.Length - _nOffset);
                    var buffer = new byte[length];
                    base.Seek(_nOffset, SeekOrigin.Begin);
                    var read = base.Read(buffer, 0, length);
                    _nOffset += read;
                    _tbIntern.AppendText(Encoding.ASCII.GetString(buffer));
                }
            }
        }
    }
}
