namespace QualaZo.Tools.Cuistot.Application.Exceptions
{
    using System;

    /// <summary>
    /// Exception that is thrown when an instruction argument has an unexpected type.
    /// </summary>
    [Serializable]
    public sealed class InstructionArgumentTypeException : InstructionArgumentException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InstructionArgumentTypeException"/> class.
        /// </summary>
        /// <param name="message">The message of this exception.</param>
        /// <param name="argumentName">The argument name for this exception.</param>
        public InstructionArgumentTypeException(string message, string argumentName)
            : base(message, argumentName) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstructionArgumentTypeException"/> class.
        /// </summary>
        /// <param name="message">The message of this exception.</param>
        /// <param name="argumentName">The argument name for this exception.</param>
        /// <param name="innerException">The exception inner to this one.</param>
        public InstructionArgumentTypeException(
            string message,
            string argumentName,
            Exception innerException)
            : base(message, argumentName, innerException) { }
    }
}
