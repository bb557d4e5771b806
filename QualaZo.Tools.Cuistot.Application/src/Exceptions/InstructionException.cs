namespace QualaZo.Tools.Cuistot.Application.Exceptions
{
    using System;

    /// <summary>
    /// Base exception for any exception triggered by the instructions.
    /// </summary>
    [Serializable]
    public abstract class InstructionException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InstructionException"/> class.
        /// </summary>
        /// <param name="message">The message of this exception.</param>
        protected InstructionException(string message)
            : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstructionException"/> class.
        /// </summary>
        /// <param name="message">The message of this exception.</param>
        /// <param name="innerException">The exception inner to this one.</param>
        protected InstructionException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
