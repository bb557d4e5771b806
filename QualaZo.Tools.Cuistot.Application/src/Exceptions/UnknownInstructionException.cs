namespace QualaZo.Tools.Cuistot.Application.Exceptions
{
    using System;

    /// <summary>
    /// Exception that is thrown when an unknown instruction is accessed.
    /// </summary>
    [Serializable]
    public sealed class UnknownInstructionException : InstructionException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UnknownInstructionException" /> class.
        /// </summary>
        /// <param name="message">The message of this exception.</param>
        public UnknownInstructionException(string message)
            : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnknownInstructionException" /> class.
        /// </summary>
        /// <param name="message">The message of this exception.</param>
        /// <param name="innerException">The exception inner to this one.</param>
        public UnknownInstructionException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
