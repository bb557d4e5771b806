/*
 * Reads and writes a line-based text format of float vectors: a six-line header (version, comment,
 * vector type, distance type, dimension, class), then two lines per vector, a "# Pattern:"
 * metadata line followed by a line of space-separated numbers. LoadVectorFile opens a path, calls
 * ReadVectorHeader once and then calls ReadVector until the stream ends, numbering vectors in read
 * order. WriteVectorHeader must be called before any WriteVector, because the reader expects the
 * header lines first and in this exact order. Numbers are formatted and parsed with the invariant
 * culture, so files read the same on any locale.
 */
namespace QualaZo.LPR.Pattern
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;

    using QualaZo.Common.Utilities;

    public static class VectorFileSerializer
    {
        public class VectorData
        {
            public readonly int Index;      // Vector index in the file

            public readonly string Class;   // Vector class

            public readonly float[] Elements;   // Vector elements

            public VectorData(int index, string className, float[] elements)
            {
                Index = index;
                Class = className;
                Elements = elements;
            }
        }

        /// <summary>
        /// A null reader returns without touching the ref values; otherwise the six lines are read
        /// in the order WriteVectorHeader writes them, and any missing line throws.
        /// </summary>
        public static void ReadVectorHeader(StreamReader pStreamReader, ref string pVectorVersion, ref string pComment, ref string pVectorType, ref string pClassName, ref int pDimension, ref DistanceType pDistanceType)
        {
            if (pStreamReader == null)
                return;

            string lString = pStreamReader.ReadLine();
            if (lString == null)
                throw new Exception("No version line in Vector file");
            pVectorVersion = lString;

            lString = pStreamReader.ReadLine();
            if (lString == null)
                throw new Exception("No Comment line in Vector file");
            const string commentFlag = "Comment: ";
            // The prefix is optional: WriteVectorHeader writes the comment unchanged, so a comment
            // without "Comment: " is kept whole.
            pComment = lString.StartsWith(commentFlag) ? lString.Substring(commentFlag.Length) : lString;

            lString = pStreamReader.ReadLine();
            if (lString == null)
                throw new Exception("No Vector Type line in Vector file");
            pVectorType = lString;

            lString = pStreamReader.ReadLine();
            if (lString == null)
                throw new Exception("No Distance Type line in Vector file");
            // The line must be a DistanceType member name, which is what WriteLine writes for an
            // enum value; anything else makes Enum.Parse throw.
            pDistanceType = (DistanceType)Enum.Parse(typeof(DistanceType), lString);

            lString = pStreamReader.ReadLine();
            if (lString == null)
                throw new Exception("No dimension line in Vector file");
            if (lString.IndexOf(':') == -1)
                throw new Exception("No dimension trigger in Vector file");
            // Only the text after the first colon is parsed, so "# Vector Dimension: 12" gives 12.
            pDimension = Convert.ToInt32(lString.Substring(lString.IndexOf(':') + 1));

            lString = pStreamReader.ReadLine();
            if (lString == null)
                throw new Exception("No class line in Vector file");
            if (lString.IndexOf(':') == -1)
                throw new Exception("No class trigger in Vector file");
            // For "# Class: car" the trimmed text after the first colon gives "car".
            pClassName = lString.Substring(lString.IndexOf(':') + 1).Trim();
        }


        /// <summary>
        /// Returns null with a null class only when the stream has no pattern line left, which is
        /// how LoadVectorFile detects the end; a pattern line without a following number line
        /// throws instead.
        /// </summary>
        public static float[] ReadVector(StreamReader pStreamReader, int pDimension, out string pClass)
        {
            if (pStreamReader == null)
                throw new Exception();
            // Read the pattern line
            string lString = pStreamReader.ReadLine();
            if (lString == null)
            {
                pClass = null;
                return null;
            }
            if (lString.IndexOf("# Pattern: ") == -1)
                throw new Exception("No Pattern Index in Vector file");

            // Trim the component index from the end of the string
            const string componentIndexFlag = "ComponentIndex:";
            // The class is followed by " ComponentIndex: ..." on written lines, so cutting here
            // leaves the class as the last field.
            int lFlagIndex = lString.IndexOf(componentIndexFlag);
            if (lFlagIndex > 0)
                lString = lString.Substring(0, lFlagIndex);

            const string classFlag = "Class: ";
            // For "# Pattern: -1 Class: car ComponentIndex: -1 ImageFilename: ?" the cut leaves
            // "... Class: car " and pClass becomes "car"; without "Class: " pClass is null.
            int lClassIndex = lString.IndexOf(classFlag);
            if (lClassIndex != -1)
            {
                // Everything after the class flag is the class
                pClass = lString.Substring(lClassIndex + classFlag.Length).Trim();
            }
            else
                pClass = null;

            lString = pStreamReader.ReadLine();
            if (lString == null)
                throw new Exception("No Vector Component in Vector file");
            // WriteVector ends the line with a space, so splitting three numbers gives four
            // tokens, the last one empty.
            var elements = lString.Split(new[] { ' ' });

            // The check is "fewer than" rather than "not equal" because of that trailing empty
            // token; tokens beyond pDimension are ignored.
            if (elements.Length < pDimension)
                throw new Exception(string.Format("Wrong vector dimension in Vector file: Found {0} Expected {1}", elements.Length, pDimension));

            var lReturnFloat = new float[pDimension];
            for (var vectorIndex = 0; vectorIndex < pDimension; vectorIndex++)
            {
                lReturnFloat[vectorIndex] = float.Parse(elements[vectorIndex], CultureInfo.InvariantCulture);
            }
            return lReturnFloat;
        }

        /// <summary>
        /// The header's version, comment and distance type are read but not returned; any parse
        /// error propagates after the using block disposes the reader.
        /// </summary>
        public static List<VectorData> LoadVectorFile(string path, out string className, out string vectorType)
        {
            var vectorList = new List<VectorData>();
            using (var pStreamReader = new StreamReader(path))
            {
                int dimension = 0;
                string vectorFileVersion = null;
                string comment = null;
                var distanceType = DistanceType.None;
                className = null;
                vectorType = null;
                // Read vector file header
                ReadVectorHeader(pStreamReader, ref vectorFileVersion, ref comment, ref vectorType, ref className, ref dimension, ref distanceType);
                int index = 0;
                string vectorClass;
                float[] vector;
                while ((vector = ReadVector(pStreamReader, dimension, out vectorClass)) != null)
                {
                    vectorList.Add(new VectorData(index++, vectorClass, vector));
                }
            }
            return vectorList;
        }

        /// <summary>
        /// A null writer does nothing; the line order must stay in step with ReadVectorHeader.
        /// </summary>
        public static void WriteVectorHeader(StreamWriter pStreamWriter, string pComment, string pVectorType, string pClassName, int pDimension, DistanceType pDistanceType)
        {
            if (pStreamWriter == null)
                return;
            pStreamWriter.WriteLine("Vector File: Version 1.0");
            // Written as given, with no "Comment: " prefix added.
            pStreamWriter.WriteLine(pComment);
            pStreamWriter.WriteLine(pVectorType);
            pStreamWriter.WriteLine(pDistanceType);
            pStreamWriter.WriteLine("# Vector Dimension: " + pDimension.ToString(CultureInfo.InvariantCulture));
            pStreamWriter.WriteLine("# Class: " + pClassName);
        }

        public static void WriteVector(StreamWriter pStreamWriter, float[] elements, string className)
        {
            // Uses -1 for the pattern and component indices and "?" for the image file name.
            WriteVector(pStreamWriter, elements, -1, className, -1, "?");
        }

        public static void WriteVector(StreamWriter pStreamWriter, float[] elements, int patternIndex, string className, int componentIndex, string imageFilename)
        {
            if (pStreamWriter == null)
                return;
            // The class must come right after "Class: " and before " ComponentIndex:", the cut
            // point ReadVector relies on to recover it.
            pStreamWriter.WriteLine("# Pattern: " + patternIndex.ToString(CultureInfo.InvariantCulture) + " Class: " + className + " ComponentIndex: " + componentIndex.ToString(CultureInfo.InvariantCulture) + " ImageFilename: " + imageFilename);
            var componentString = new StringBuilder();
            foreach (var element in elements)
            {
                // "E" format writes 1.5f as "1.500000E+000"; the space after every element
                // produces the trailing empty token that ReadVector tolerates.
                componentString.Append((element.ToString("E", CultureInfo.InvariantCulture) + " "));
            }
            pStreamWriter.WriteLine(componentString.ToString());
        }
    }
}
