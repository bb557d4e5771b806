using System;

namespace QualaZo.Tools.Cuistot.Application.Exceptions
{
    public class InstructionMapperException : InstructionException
    {
        
        public string InstructionName { get; }
        /// <summary>
        /// Initializes a Mapper Exception to deal with
        /// exceptions that comes up during mapping
        /// of an instruction.
        /// </summary>
        /// <param name="message">The message associated with the exception .</param>
        /// <param name="instructionName">The instruction's name that is causing the exception.</param>
        public InstructionMapperException(string message,string instructionName) : base(message)
        {
            InstructionName = instructionName;
        }
        /// <summary>
        /// Initializes a Mapper Exception to deal with
        /// exceptions that comes up during mapping
        /// of an instruction.
        /// </summary>
        /// <param name="message">The message associated with the exception .</param>
        /// <param name="instructionName">The instruction's name that is causing the exception.</param>
        /// <param name="innerException">A Exception object that had caused the exception.</param>
        public InstructionMapperException(string message, string instructionName, Exception innerException) : base(message, innerException)
        {
            InstructionName = instructionName;
        }
    }
}
