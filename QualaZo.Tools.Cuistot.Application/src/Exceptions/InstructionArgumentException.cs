/*
 * Abstract base for instruction exceptions that also report which argument was at fault. Both
 * constructors store that name, and the second also wraps an inner exception.
 */
using System;

namespace QualaZo.Tools.Cuistot.Application.Exceptions
{
  public abstract class InstructionArgumentException : InstructionException
  {
    public string ArgumentName { get; }

    protected InstructionArgumentException(string message, string argumentName) : base(message)
    {
      ArgumentName = argumentName;
    }

    protected InstructionArgumentException(string message, string argumentName, Exception innerException) : base(message, innerException)
    {
      ArgumentName = argumentName;
    }
  }
}
