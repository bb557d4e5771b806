// Stand-in for SyslogNet.Client (package not served here): the syslog message, its facility and severity.
using System;

namespace SyslogNet.Client
{
    /// <summary>Syslog facilities (RFC 5424 section 6.2.1).</summary>
    public enum Facility
    {
        KernelMessages = 0,
        UserLevelMessages = 1,
        MailSystem = 2,
        SystemDaemons = 3,
        SecurityOrAuthorizationMessages1 = 4,
        InternalMessages = 5,
        LinePrinterSubsystem = 6,
        NetworkNewsSubsystem = 7,
        UUCPSubsystem = 8,
        ClockDaemon1 = 9,
        SecurityOrAuthorizationMessages2 = 10,
        FTPDaemon = 11,
        NTPSubsystem = 12,
        LogAudit = 13,
        LogAlert = 14,
        ClockDaemon2 = 15,
        LocalUse0 = 16,
        LocalUse1 = 17,
        LocalUse2 = 18,
        LocalUse3 = 19,
        LocalUse4 = 20,
        LocalUse5 = 21,
        LocalUse6 = 22,
        LocalUse7 = 23
    }

    /// <summary>Syslog severities (RFC 5424 section 6.2.1).</summary>
    public enum Severity
    {
        Emergency = 0,
        Alert = 1,
        Critical = 2,
        Error = 3,
        Warning = 4,
        Notice = 5,
        Informational = 6,
        Debug = 7
    }

    public class SyslogMessage
    {
        public SyslogMessage(DateTimeOffset? dateTimeOffset, Facility facility, Severity severity, string hostName,
                             string appName, string msgId, string procId, string message)
        {
            DateTimeOffset = dateTimeOffset;
            Facility = facility;
            Severity = severity;
            HostName = hostName;
            AppName = appName;
            MsgId = msgId;
            ProcId = procId;
            Message = message;
        }

        public DateTimeOffset? DateTimeOffset { get; }
        public Facility Facility { get; }
        public Severity Severity { get; }
        public string HostName { get; }
        public string AppName { get; }
        public string MsgId { get; }
        public string ProcId { get; }
        public string Message { get; }
    }
}
