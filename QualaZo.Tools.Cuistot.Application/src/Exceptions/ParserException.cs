using System;

namespace QualaZo.Tools.Cuistot.Application.Exceptions
{
    /// <summary>
    /// Are thrown when encountering an
    /// exception during the parsing
    /// of a recipe line.
    /// </summary>
    [Serializable]
    public class ParserException : InstructionException
    {
        public string RecipeLineSyntax { get; }
        public int RecipeLine { get; }
        /// <summary>
        /// Initializes a Parser Exception to deal with
        /// exceptions that comes up during parsing.
        /// </summary>
        /// <param name="recipeLineSyntax"> A recipe line's syntax.</param>
        /// <param name="recipeLine">The Recipe's line index</param>
        public ParserException(string message, int recipeLine,string recipeLineSyntax) : base(message)
        {
            RecipeLine = recipeLine;
            RecipeLineSyntax = recipeLineSyntax;
        }
        /// <summary>
        /// Initializes a Parser Exception to deal with
        /// exceptions that comes up during parsing.
        /// </summary>
        /// <param name="recipeLineSyntax"> A recipe line's syntax.</param>
        /// <param name="recipeLine">The Recipe's line index</param>
        /// <param name="innerException">A System Exception object that was causing the exception.</param>
        public ParserException(string message, int recipeLine, string recipeLineSyntax, Exception innerException) : base(message, innerException)
        {
            RecipeLine = recipeLine;
            RecipeLineSyntax = recipeLineSyntax;
        }
    }
}
