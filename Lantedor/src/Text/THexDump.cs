/*
 * Formats a byte array as text rows of eight bytes. Each byte appears as two uppercase hex digits
 * and a space, followed by a character column for the same bytes. Each byte is decoded on its own
 * as UTF-8. Any result that is not a letter, digit, punctuation, symbol or separator prints as a
 * dot.
 */
using System;
using System.Text;

namespace Lantedor.Text
{
    public class THexDump
    {
        public static String Dump(byte[] aData)
        {
            // A null array throws when its Length is read here.
            return Dump(aData, aData.Length);
        }

        public static String Dump(byte[] aData, int nLength)
        {
            String s = "";

            int i = 0;
            while (i < nLength)
            {
                //Display HEXA
                for (int j = 0; j < 8 && i < aData.Length; j++, i++)
                {
                    // Example: the bytes 41 0A produce "41 0A ", then the padding, then "A."
                    // because 0A decodes to a control character.
                    s += aData[i].ToString("X2");
                    s += " ";
                    // When j reaches 7, i is the last byte of the row, so the character column
                    // covers bytes i-7 through i.
                    if (j == 7)
                    {
                        for (int k = i - 7; k <= i; k++)
                        {
                            // A fresh decoder for each byte means every byte is read alone, so
                            // only single-byte UTF-8 characters come out as themselves.
                            Decoder u8Decode = Encoding.UTF8.GetDecoder();
                            char[] charBuffer = new char[1];
                            bool completed;
                            int bytesUsed;
                            int charsUsed;
                            u8Decode.Convert(aData, k, 1, charBuffer, 0, 1, true, out bytesUsed, out charsUsed, out completed);

                            if (Char.IsSymbol(charBuffer[0]) || Char.IsSeparator(charBuffer[0]) || Char.IsPunctuation(charBuffer[0]) ||
                                Char.IsLetterOrDigit(charBuffer[0]))
                            {
                                s += charBuffer[0];
                            }
                            else
                            {
                                s += ".";
                            }
                        }
                    }
                    else if (i == aData.Length - 1)
                    {
                        for (int k = j + 1; k < 8; k++)
                        {
                            s += "   ";
                        }

                        // i - j is the first byte of this partial row, so the character column
                        // shows only the bytes that are present.
                        for (int k = i - j; k < aData.Length; k++)
                        {
                            Decoder u8Decode = Encoding.UTF8.GetDecoder();
                            char[] charBuffer = new char[1];
                            bool completed;
                            int bytesUsed;
                            int charsUsed;
                            u8Decode.Convert(aData, k, 1, charBuffer, 0, 1, true, out bytesUsed, out charsUsed, out completed);

                            if (Char.IsSymbol(charBuffer[0]) || Char.IsSeparator(charBuffer[0]) || Char.IsPunctuation(charBuffer[0]) ||
                                Char.IsLetterOrDigit(charBuffer[0]))
                            {
                                s += charBuffer[0];
                            }
                            else
                            {
                                s += ".";
                            }
                        }
                    }
                }

                // Every row, full or partial, ends with a newline.
                s += "\n";
            }

            return s;
        }
    }
}
