namespace QualaZo.Tools.Cuistot.Application.Exceptions
{
	using System;

	/// <summary>
	/// Represents errors that occur when an instruction argument is invalid.
	/// </summary>
	[Serializable]
	public sealed class InstructionArgumentInvalidException : InstructionArgumentException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="InstructionArgumentInvalidException"/> class.
		/// </summary>
		/// <param name="message">A message that describes the error.</param>
		/// <param name="argumentName">Name of the argument causing the exception.</param>
		public InstructionArgumentInvalidException(string message, string argumentName)
			: base(message, argumentName)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="InstructionArgumentInvalidException"/> class.
		/// </summary>
		/// <param name="message">A message that describes the error.</param>
		/// <param name="argumentName">Name of the argument causing the exception.</param>
		/// <param name="innerException">Exception thrown by the operation.</param>
		public InstructionArgumentInvalidException(string message, string argumentName, Exception innerException)
			: base(message, argumentName, innerException)
		{
		}
	}
}
