namespace QualaZo.Tools.Cuistot.Application.Exceptions
{
    using System;

    /// <summary>
    /// Exception that is thrown when an instruction is unable to process <br />
    /// at runtime.
    /// </summary>
    [Serializable]
    public sealed class InstructionRuntimeException : InstructionException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InstructionRuntimeException" /> class.
        /// </summary>
        /// <param name="message">The message of this exception.</param>
        public InstructionRuntimeException(string message)
            : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstructionRuntimeException" /> class.
        /// </summary>
        /// <param name="message">The message of this exception.</param>
        /// <param name="innerException">The exception inner to this one.</param>
        public InstructionRuntimeException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
