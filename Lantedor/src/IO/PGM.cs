/*
 * Reads and writes the text header of a binary grayscale image in the P5 format, and writes a
 * one-line pattern summary to a text writer. The reader consumes the stream one byte at a time, so
 * on return the stream sits at the first pixel byte. The writer emits the same three LF-terminated
 * lines, e.g. "P5\n640 480\n255\n", so its output reads back through ReadPGMHeader.
 */
using System;
using System.IO;

namespace Lantedor.IO
{
    public class PGM
    {
        public const string PatternFormat = "Pattern: {0} Class: {1} Score: {2} Alternate Class: {3} Score: {4} Width: {5} Height: {6}";
        public const int MaxGrayValues = 255;

        public PGM()
        {
        }

        public static void WriteTxtHeader(StreamWriter pStreamWriter, int pWidth, int pHeight, char pClass, float pScore, char pSecondClass, float pSecondScore)
        {
            // Scores are scaled to whole percentages by truncation, so 0.876 becomes 87, and the
            // pattern number is always written as 0.
            pStreamWriter.WriteLine(PatternFormat, 0, pClass, (int)(pScore * 100f), pSecondClass, (int)(pSecondScore * 100f), pWidth, pHeight);
        }

        public static void ReadPGMHeader(FileStream pFileStream, out int pWidth, out int pHeight, out int pMaxColorValues)
        {
            string line = string.Empty;
            int value = 0;
            char character;
            // Collects bytes up to the first LF (byte 10) as the magic line. The LF itself is
            // dropped, and reaching the end of the stream first throws.
            while (true)
            {
                value = pFileStream.ReadByte();
                if (value == -1)
                {
                    throw new Exception(string.Format("Wrong Pgm file format: Magic P5"));
                }
                if (value == 10)
                {
                    break;
                }
                var previous = line;
                character = (char)value;
                line = previous + character.ToString();
            }
            if (line != "P5")
            {
                throw new Exception(string.Format("Wrong Pgm file format: Magic P5"));
            }
            pWidth = 0;
            pHeight = 0;
            // Lines beginning with '#' are skipped as comments, but only between the magic line
            // and the size line.
            do
            {
                line = string.Empty;
                value = 0;
                while (true)
                {
                    value = pFileStream.ReadByte();
                    if (value == -1)
                    {
                        throw new Exception(string.Format("Wrong Pgm file format Width Height"));
                    }
                    if (value == 10)
                    {
                        break;
                    }
                    var previous = line;
                    character = (char)value;
                    line = previous + character.ToString();
                }
            }
            while (line.StartsWith("#"));
            var parts = line.Split(' ');
            // The size line must split on single spaces into exactly two parts, e.g. "640 480"
            // gives width 640 and height 480; a double space yields an empty extra part and fails
            // this check.
            if (parts.Length != 2)
            {
                throw new Exception(string.Format("Wrong Pgm file format Width Height: {0}", parts.Length));
            }
            pWidth = Convert.ToInt32(parts[0]);
            pHeight = Convert.ToInt32(parts[1]);
            line = string.Empty;
            value = 0;
            while (true)
            {
                value = pFileStream.ReadByte();
                if (value == -1)
                {
                    throw new Exception(string.Format("Wrong Pgm file format Max Color values"));
                }
                if (value == 10)
                {
                    break;
                }
                var previous = line;
                character = (char)value;
                line = previous + character.ToString();
            }
            // The max gray line is parsed whole, so a non-numeric line makes Convert throw a
            // FormatException.
            pMaxColorValues = Convert.ToInt32(line);
        }

        public static void WritePGMHeader(FileStream pFileStream, int pWidth, int pHeight, int pMaxColorValues)
        {
            var line = "P5";
            for (var i = 0; i < line.Length; i++)
            {
                pFileStream.WriteByte((byte)line[i]);
            }
            pFileStream.WriteByte(10);
            line = $"{pWidth} {pHeight}";
            for (var i = 0; i < line.Length; i++)
            {
                pFileStream.WriteByte((byte)line[i]);
            }
            pFileStream.WriteByte(10);
            line = $"{pMaxColorValues}";
            for (var i = 0; i < line.Length; i++)
            {
                pFileStream.WriteByte((byte)line[i]);
            }
            pFileStream.WriteByte(10);
        }
    }
}
