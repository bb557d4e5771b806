/*
 * Defines a logging contract keyed by source name, with one method per severity (only debug, error
 * and warning take an exception) plus registration and activity queries.
 */
using System;

namespace QualaZo.Common.Utilities
{
	public interface ILog
	{
		void LogDebug(string source, string message, Exception exception);
		void LogError(string source, string message, Exception exception);
		void LogInformation(string source, string message);
		void LogPerformance(string source, string message);
		void LogWarning(string source, string message, Exception exception);
		void RegisterSourceIfNecessary(string sourceName, bool isActive);
		bool IsSourceActive(string source);
	}

}
