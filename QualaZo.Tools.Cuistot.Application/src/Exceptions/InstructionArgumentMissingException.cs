namespace QualaZo.Tools.Cuistot.Application.Exceptions
{
    using System;

    /// <summary>
    /// Exception that is thrown when an instruction argument is missing.
    /// </summary>
    [Serializable]
    public sealed class InstructionArgumentMissingException : InstructionArgumentException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InstructionArgumentMissingException"/> class.
        /// </summary>
        /// <param name="message">The message of this exception.</param>
        /// <param name="argumentName">The argument name for this exception.</param>
        public InstructionArgumentMissingException(string message, string argumentName)
            : base(message, argumentName) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstructionArgumentMissingException"/> class.
        /// </summary>
        /// <param name="message">The message of this exception.</param>
        /// <param name="argumentName">The argument name for this exception.</param>
        /// <param name="innerException">The exception inner to this one.</param>
        public InstructionArgumentMissingException(
            string message,
            string argumentName,
            Exception innerException)
            : base(message, argumentName, innerException) { }
    }
}
