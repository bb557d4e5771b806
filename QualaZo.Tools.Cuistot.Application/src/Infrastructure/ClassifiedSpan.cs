using QualaZo.Tools.Cuistot.Domain.Enumerations;
using System.Linq;

namespace QualaZo.Tools.Cuistot.Application.Infrastructure
{
    /// <summary>
    /// Data structure for annotated span.
    /// </summary>
    public class ClassifiedSpan
    {
        /// <summary>
        /// The classification.
        /// </summary>
        public RecipeClassification
            ClassifiedAs
        { get; }

        /// <summary>
        /// The beginning index in the source string (inclusive)
        /// </summary>
        public int
            IndexBegin
        { get; }

        /// <summary>
        /// The ending index in the source string (exclusive)
        /// </summary>
        public int
            IndexEnd
        { get; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="indexBegin">The beginning index.</param>
        /// <param name="indexEnd">The ending index.</param>
        /// <param name="classifiedAs">The classification.</param>
        public ClassifiedSpan(int indexBegin, int indexEnd, RecipeClassification classifiedAs)
        {
            IndexBegin = indexBegin;
            IndexEnd = indexEnd;
            ClassifiedAs = classifiedAs;
        }

        /// <summary>
        /// Extracts the substring associated with this annotation from the given string.
        /// </summary>
        /// <param name="s">The source string.</param>
        /// <returns>The substring.</returns>
        public string GetSubstring(string s)
        {
            return s.Substring(IndexBegin, IndexEnd - IndexBegin);
        }

        /// <summary>
        /// The index of the line associated with this annotation. Lines are 1-indexed (first line is 1).
        /// </summary>
        /// <param name="s">The source string.</param>
        /// <returns>The line number.</returns>
        public int GetLineNumber(string s)
        {
            return s.Take(IndexBegin).Count(c => c == '\n') + 1;
        }
    }
}
