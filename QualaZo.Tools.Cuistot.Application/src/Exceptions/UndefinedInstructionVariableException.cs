namespace QualaZo.Tools.Cuistot.Application.Exceptions
{
    using System;

    /// <summary>
    /// Exception that is thrown when a variables required by an instruction <br />
    /// is not defined.
    /// </summary>
    [Serializable]
    public sealed class UndefinedInstructionVariableException : InstructionException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UndefinedInstructionVariableException" /> class.
        /// </summary>
        /// <param name="message">The message of this exception.</param>
        public UndefinedInstructionVariableException(string message)
            : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="UndefinedInstructionVariableException" /> class.
        /// </summary>
        /// <param name="message">The message of this exception.</param>
        /// <param name="innerException">The exception inner to this one.</param>
        public UndefinedInstructionVariableException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
