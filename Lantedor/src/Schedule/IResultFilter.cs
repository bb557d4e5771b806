using System;
using System.Collections;

namespace Lantedor.Schedule
{
	/// <summary>
	/// This interface is meant to filter specially created date times. For example: 
	/// a weekly event is created and all its daily results filtered based on first fridays
	/// </summary>
	public interface IResultFilter
	{
		void FilterResultsInInterval( DateTime Start, DateTime End, ArrayList List); 
	}

}
