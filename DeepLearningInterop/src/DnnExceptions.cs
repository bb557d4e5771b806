/*
 * Two exception types that only carry a message, which each passes unchanged to the base Exception
 * constructor.
 */
using System;

namespace DeepLearningInterop
{

	public class DnnInitException : Exception
	{
		public DnnInitException(string message)
			: base(message)
		{
		}
	}//DnnInitException

	public class DnnRuntimeException : Exception
	{
		public DnnRuntimeException(string message)
			: base(message)
		{
		}
	}//class DnnRuntimeException

}
