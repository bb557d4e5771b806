using System;

namespace QualaZo.Common.Utilities.Messages
{
  /// <summary>
  /// This class acts as a proxy to send log messages to the ILog interface.
  /// It takes care of the lazy initialization of the underlying ILog instance.
  /// </summary>
  public static class Log
  {
    /// <summary>This object allows thread-safe switching of the log instance. 
    /// This is important for unit tests where the log instance is switched.</summary>
    private static readonly object s_Lock = new object();

    /// <summary>
    /// This member is the actual instance of the ILog that's normally used.
    /// It can be changed however when running unit tests.
    /// </summary>
    private static ILog s_iLog;

    #region ILog members

    public static void LogDebug(string source, string message, Exception exception)
    {
      AllocateIfNecessary();
      s_iLog.LogDebug(source, message, exception);
    }

    public static void LogError(string source, string message, Exception exception)
    {
      AllocateIfNecessary();
      s_iLog.LogError(source, message, exception);
    }

    public static void LogInformation(string source, string message)
    {
      AllocateIfNecessary();
      s_iLog.LogInformation(source, message);
    }

    public static void LogPerformance(string source, string message)
    {
      AllocateIfNecessary();
      s_iLog.LogPerformance(source, message);
    }

    public static void LogWarning(string source, string message, Exception exception)
    {
      AllocateIfNecessary();
      s_iLog.LogWarning(source, message, exception);
    }

    public static void RegisterSourceIfNecessary(string sourceName, bool isActive)
    {
      AllocateIfNecessary();
      s_iLog.RegisterSourceIfNecessary(sourceName, isActive);
    }

    public static bool IsSourceActive(string source)
    {
      AllocateIfNecessary();
      return s_iLog.IsSourceActive(source);
    }

    #endregion

    #region ILog manager members

    /// <summary>
    /// Sets the log to the given one.  This function exists so we can use
    /// a mock ILog object during our unit tests.
    ///
    /// Calling this function AFTER any log was performed throws an exception.
    /// </summary>
    public static void SetLog(ILog log)
    {
      if(log == null) { return; }
      lock(s_Lock)
      {
        if(s_iLog == log) { return; }
        if(s_iLog != null) { throw new Exception("SetLog should be called before doing any log."); }
        s_iLog = log;
      }
    }

    /// <summary>
    /// This function can be called to force allocation of the internal ILog
    /// instance to null.  This is helpful for unit testing.
    /// </summary>
    public static void AllowChangeInLogEngineForTestPurpose()
    {
      lock(s_Lock)
      {
        s_iLog = null;
      }
    }

    /// <summary>
    /// Returns the actual ILog instance being used.
    /// </summary>
    public static ILog GetLog()
    {
      AllocateIfNecessary();
      return s_iLog;
    }

    /// <summary>
    /// This function takes care of lazily allocating the ILog instance.
    /// </summary>
    private static void AllocateIfNecessary()
    {
      if(s_iLog != null) { return; }
      lock(s_Lock)
      {
        if(s_iLog != null) { return; }
        s_iLog = new MessageManagerLog();
      }
    }

    #endregion
  }
}
