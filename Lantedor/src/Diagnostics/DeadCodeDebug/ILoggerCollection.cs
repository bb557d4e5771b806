/*
 * Registry of named DeadCodeLogger instances. Loggers are looked up by exact name or by a
 * regular-expression pattern, created for an owner object and released with that same name and
 * owner. Events announce new traces and newly attached loggers, and text summaries list the
 * loggers and debug methods.
 */
using System;
using System.Collections.Generic;
using Ext = Lantedor.Diagnostics.DeadCodeDebug.DeadCodeLogger;

namespace Lantedor.Diagnostics.DeadCodeDebug
{
    public interface ILoggerCollection
    {
	List<DeadCodeLogger> GetLoggers(string regExName);
	DeadCodeLogger CreateLogger(String name, Object objThis);
	DeadCodeLogger GetLogger(String name);
	bool Contains(String name);
	void ReleaseLogger(String name, object objThis);
	event LoggerEventHandler NewTraceReceived;
	event EventHandler<LoggerAttachedEventArgs> NewLoggerAttached;

    /// <summary>
    /// Returns a concatenated string of all debug methods available on the logger collection.
    /// </summary>
    string GetAvailableDebugMethods();

    /// <summary>
    /// Returns a concatenated string of all loggers available on the logger collection.
    /// </summary>
    string GetAvailableLoggers ();
    }
}
