using System;
using System.Collections.Concurrent;
using System.Threading;
using Lantedor.Diagnostics.Logging.Core;

namespace Lantedor.Communication.Diagnostics
{
    public sealed class LogMessage
    {
        public string Message;
        public LogSeverity Severity;
        public DateTime Time;

        public LogMessage(string message)
        {
            this.Message = message == null ? "<Empty>" : message;
            this.Time = DateTime.Now;
        }
    }

    public static class WcfSecurityLogManager 
    {
        private static Thread s_logThread;
        private static readonly ConcurrentQueue<LogMessage> SecurityLogs;
        private static readonly object ThreadCreationLock;
       
        public static bool EnableLogging { get; set; }

        public delegate void NewLogDelegate(LogMessage log);
        public static event NewLogDelegate NewLog;

        static WcfSecurityLogManager()
        {
            ThreadCreationLock = new object();
            SecurityLogs = new ConcurrentQueue<LogMessage>();
            AppDomain.CurrentDomain.DomainUnload += OnCurrentDomainUnload;
        }

        public static void TraceError(string msg)
        {
            var log = new LogMessage(msg) {Severity = LogSeverity.Error};
            Trace(log);
        }

        public static void TraceError(Exception ex)
        {
            var log = new LogMessage(ex == null ? null : ex.ToString()) { Severity = LogSeverity.Error };
            Trace(log);
        }

        public static void TraceInformation(string msg)
        {
            var log = new LogMessage(msg) { Severity = LogSeverity.Information };
            Trace(log);
        }

        public static void TraceWarning(string msg)
        {
            var log = new LogMessage(msg) { Severity = LogSeverity.Warning };
            Trace(log);
        }

        private static void OnCurrentDomainUnload(object sender, EventArgs e)
        {
            StopLogThread();
        }

        private static void InitializeLogFile()
        {
            lock (ThreadCreationLock)
            {
                if (EnableLogging && (s_logThread == null || !s_logThread.IsAlive))
                {
                    StartLogThread();
                }
            }
        }

        private static void ProcessLogs()
        {
            try
            {
                while (EnableLogging)
                {
                    LogMessage logMessage;
                    if (SecurityLogs.TryDequeue(out logMessage))
                    {
                        if (NewLog != null && logMessage != null)
                        {
                            NewLog(logMessage);
                        }
                    }
                    else
                    {
                        Thread.Sleep(200);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        private static void StartLogThread()
        {
            if (!EnableLogging)
            {
                return;
            }
            s_logThread = new Thread(ProcessLogs) { Name = "WcfSecurityLogThread", IsBackground = true };
            s_logThread.Start();
        }
   
        private static void StopLogThread()
        {
            EnableLogging = false;
            try
            {
                if (s_logThread != null && s_logThread.IsAlive)
                {
                    s_logThread.Abort();
                    s_logThread.Join(500);
                }
            }
            catch
            {                
            }
            finally
            {
                s_logThread = null;
            }

        }

        private static void Trace(LogMessage msg)
        {
            var logThread = s_logThread;
            if (EnableLogging && (logThread == null || !logThread.IsAlive))
            {
                InitializeLogFile();
            }

            if (EnableLogging)
            {
                SecurityLogs.Enqueue(msg);
            }
        }
    }
}
