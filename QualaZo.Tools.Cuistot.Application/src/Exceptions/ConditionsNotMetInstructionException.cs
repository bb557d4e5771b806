namespace QualaZo.Tools.Cuistot.Application.Exceptions
{
	using System;

	/// <summary>
	/// Represents errors that occur when preconditions are not met for an instruction.
	/// </summary>
	[Serializable]
	public sealed class ConditionsNotMetInstructionException : InstructionException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionsNotMetInstructionException"/> class.
		/// </summary>
		/// <param name="message">A message that describes the error.</param>
		public ConditionsNotMetInstructionException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionsNotMetInstructionException"/> class.
		/// </summary>
		/// <param name="message">A message that describes the error.</param>
		/// <param name="innerException">Exception thrown by the operation.</param>
		public ConditionsNotMetInstructionException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
