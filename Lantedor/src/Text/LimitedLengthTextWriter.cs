/*
 * Forwards characters to an inner writer until a length cap is reached, then silently drops the
 * rest while still counting every character requested. String writes are split into single
 * characters so the cap is checked per character. Encoding, format provider and newline settings
 * all come from the inner writer.
 */
using System;
using System.IO;
using System.Text;

namespace Lantedor.Text
{
    /// <summary>
    /// A text writer with a limit.  After that limit is passed, the information is ignored.
    /// that way you can dump a large xaml tree, and not get a giant string.
    /// this just grabs the top portion that you pass in as the max.
    /// </summary>
    public class LimitedLengthTextWriter : TextWriter
    {
        public int MaxLength { get; private set; }

        public int ReallyWrittenLength { get; private set; }

        public int DesiredLength { get; private set; }

        public TextWriter InnerWriter { get; private set; }

        private bool m_ownWriter = false;

        public LimitedLengthTextWriter(TextWriter innerWriter, int maxLength, bool ownWriter = false)
        {
            this.InnerWriter = innerWriter;
            this.MaxLength = maxLength;
            m_ownWriter = ownWriter;
        }

        public override Encoding Encoding
        {
            get { return InnerWriter.Encoding; }
        }

        public override void Write(char value)
        {
            DesiredLength++;
            // The less-than-or-equal lets at most MaxLength characters through. With
            // MaxLength 5, writing "abcdefg" passes "abcde", leaving ReallyWrittenLength at 5 and
            // DesiredLength at 7.
            if (DesiredLength <= MaxLength)
            {
                ReallyWrittenLength++;
                InnerWriter.Write(value);
            }
        }

        public override void Write(string value)
        {
            // A null string throws NullReferenceException in the foreach.
            foreach (var c in value)
            {
                Write(c);
            }
        }

        public override void Flush()
        {
            base.Flush();
            this.InnerWriter.Flush();
        }

        public override IFormatProvider FormatProvider
        {
            get { return InnerWriter.FormatProvider; }
        }

        public override string NewLine
        {
            get { return InnerWriter.NewLine; }
            set { InnerWriter.NewLine = value; }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Close and Dispose both come here; the inner writer is closed only when ownership
            // was handed over in the constructor.
            if (disposing && m_ownWriter)
            {
                InnerWriter.Dispose();
            }
        }
    }
}
