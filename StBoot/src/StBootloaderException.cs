/*
 * Exception raised for bootloader protocol failures and unsupported commands.
 */
namespace StBoot
{
	using System;

	public class StBootloaderException : Exception
	{
		public StBootloaderException()
		{
		}

		public StBootloaderException(string message) : base(message)
		{
		}
	}
}
