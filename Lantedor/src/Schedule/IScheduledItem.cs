using System;
using System.Collections;

namespace Lantedor.Schedule
{
	/// <summary>
	/// Interface to calculate future dates for scheduling queries. Interface is split so that we 
	/// could create new Schedules derived from existing ones and override/replace methods as desired
	/// </summary>
	public interface IScheduledItem
	{
		void AddEventsInInterval( DateTime Begin, DateTime End,  ArrayList List);
		DateTime LastRunTime { get;set;}
		DateTime NextRunTime(DateTime time, bool IncludeStartTime);
	}
}
