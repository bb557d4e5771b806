/*
 * Declares two delegate types, each taking a sender and its own event argument type: one for
 * scheduled events and one for report events.
 */
using System.Timers;

using Lantedor.Threading;

namespace Lantedor.Schedule
{
	#region delegates, event arg classes
	public delegate void ScheduledEventHandler(object sender, ScheduledEventArgs e);
	public delegate void ReportEventHandler(object sender, ReportEventArgs e);
	#endregion
}
