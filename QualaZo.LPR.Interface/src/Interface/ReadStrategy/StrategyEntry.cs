using System;
using System.Collections.Generic;

namespace QualaZo.LPR.Interface.ReadStrategy
{
	/// <summary>
	/// A read entry.
	/// </summary>
	public class StrategyEntry
	{
		/// <summary>
		/// The plate information.
		/// </summary>
		public readonly PlateInfo PlateInfo;

		/// <summary>
		/// Custom data that holds information specific to the strategy being used.
		/// </summary>
		public readonly object AsyncState;

		/// <summary>
		/// Initializes a new instance of <see cref="StrategyEntry"/>.
		/// </summary>
		/// <param name="plateInfo">Plate Information.</param>
		/// <param name="asyncState">Strategy-specific information.</param>
		public StrategyEntry(PlateInfo plateInfo, object asyncState)
		{
			PlateInfo = plateInfo;
			AsyncState = asyncState;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="StrategyEntry"/>.
		/// </summary>
		/// <param name="strategyEntry">Strategy entry to copy.</param>
		public StrategyEntry(StrategyEntry strategyEntry)
		{
			PlateInfo = new PlateInfo(strategyEntry.PlateInfo);
			AsyncState = strategyEntry.AsyncState;
		}
	}

	public class NoPlateInfo
	{
		public TimeSpan TimeSpan;
		public DateTime TimeStamp;

		public NoPlateInfo(TimeSpan timeSpan, DateTime timeStamp)
		{
			TimeSpan = timeSpan;
			TimeStamp = timeStamp;
		}
	}

	public class TriggerConfiguration
	{
		public readonly TimeSpan TriggerEventToStartOfReadWindowTimeSpan;
		public readonly TimeSpan ReadWindowDuration;
		public readonly TimeSpan TriggerEventToNoPlateEventTimeSpan;

		public TriggerConfiguration(TimeSpan triggerEventToStartOfReadWindowTimeSpan,
			TimeSpan readWindowDuration, TimeSpan triggerEventToNoPlateEventTimeSpan)
		{
			TriggerEventToStartOfReadWindowTimeSpan = triggerEventToStartOfReadWindowTimeSpan;
			ReadWindowDuration = readWindowDuration;
			TriggerEventToNoPlateEventTimeSpan = triggerEventToNoPlateEventTimeSpan;
		}
	}

	public sealed class BestReadEventArgs : EventArgs
	{
		public readonly StrategyEntry BestRead;
		public readonly IReadOnlyList<StrategyEntry> Reads;

		public BestReadEventArgs(StrategyEntry bestRead)
		{
			BestRead = bestRead;
			Reads = new List<StrategyEntry>();
		}

		public BestReadEventArgs(StrategyEntry bestRead, IReadOnlyList<StrategyEntry> reads)
		{
			BestRead = bestRead;
			Reads = reads;
		}
	}

	public sealed class OutOfStrategyEventArgs : EventArgs
	{
		public readonly StrategyEntry Read;

		public OutOfStrategyEventArgs(StrategyEntry read)
		{
			Read = read;
		}
	}
}
