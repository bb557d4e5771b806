/*
 * Event argument carrying a single message string, which the constructor sets once and which is
 * then exposed read-only.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common
{
	/// <summary>
	/// Event argument for data event
	/// </summary>
	public class EventArgMessage : EventArgs
	{
		/// <summary>
		/// Field storing the message
		/// </summary>
		private string _message;

		/// <summary>
		/// Public read only property of the message
		/// </summary>
		public string Message
		{
			get { return _message; }
		}

		/// <summary>
		///Public constructor of the event argument
		/// </summary>
		public EventArgMessage(string message)
		{
			// The message is stored as given, and null is not rejected.
			_message = message;
		}
	}
}
