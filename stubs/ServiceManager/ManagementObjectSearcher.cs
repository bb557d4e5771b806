/*
 * Stand-in for System.Management (WMI), which Mono 6.8 does not implement, for the one query the
 * updater makes of the Windows service manager: SELECT <property> FROM Win32_Service WHERE
 * Name='<service>'. It answers from the service manager stand-in (see ServiceController): one
 * object for an installed service, whose ProcessId is the service's process, or 0 when it is
 * stopped; no object for an unknown service. It also answers SELECT TotalPhysicalMemory FROM
 * Win32_ComputerSystem from this machine's /proc/meminfo, and SELECT <property> FROM Win32_Process
 * WHERE ProcessId = <id> from /proc/<id>/cmdline: one object whose CommandLine is the process's
 * arguments joined into one line, each quoted as Process.Start under Mono splits it again, or no
 * object for a process that is gone.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex ServiceQuery = new Regex(@"^\s*SELECT\s+.+\s+FROM\s+Win32_Service\s+WHERE\s+Name\s*=\s*'(?<name>(?:[^'\\]|\\.)*)'\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex ComputerSystemQuery = new Regex(@"^\s*SELECT\s+.+\s+FROM\s+Win32_ComputerSystem\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex ProcessQuery = new Regex(@"^\s*SELECT\s+.+\s+FROM\s+Win32_Process\s+WHERE\s+ProcessId\s*=\s*(?<id>\d+)\s*$", RegexOptions.IgnoreCase);
        private readonly string m_query;

        public ManagementObjectSearcher(string queryString)
        {
            m_query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            if (ComputerSystemQuery.IsMatch(m_query ?? string.Empty))
            {
                var memTotal = Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+)\s+kB");
                return new ManagementObjectCollection(new List<ManagementObject>
                {
                    new ManagementObject(new Dictionary<string, object> { { "TotalPhysicalMemory", ulong.Parse(memTotal.Groups[1].Value) * 1024 } })
                });
            }

            var processMatch = ProcessQuery.Match(m_query ?? string.Empty);
            if (processMatch.Success)
            {
                var processes = new List<ManagementObject>();
                var cmdline = "/proc/" + processMatch.Groups["id"].Value + "/cmdline";
                if (File.Exists(cmdline))
                {
                    var arguments = File.ReadAllText(cmdline).TrimEnd('\0').Split('\0');
                    processes.Add(new ManagementObject(new Dictionary<string, object>
                    {
                        { "ProcessId", uint.Parse(processMatch.Groups["id"].Value) },
                        { "CommandLine", string.Join(" ", arguments.Select(Quote)) }
                    }));
                }

                return new ManagementObjectCollection(processes);
            }

            var match = ServiceQuery.Match(m_query ?? string.Empty);
            if (!match.Success)
            {
                throw new NotSupportedException("Only Win32_Service queries by name are answered: " + m_query);
            }

            var serviceName = Regex.Unescape(match.Groups["name"].Value);
            var objects = new List<ManagementObject>();
            var controller = new ServiceController(serviceName);
            try
            {
                var status = controller.Status;
                objects.Add(new ManagementObject(new Dictionary<string, object>
                {
                    { "Name", serviceName },
                    { "ProcessId", status == ServiceControllerStatus.Running ? (uint)controller.ProcessId : 0u },
                    { "State", status == ServiceControllerStatus.Running ? "Running" : "Stopped" }
                }));
            }
            catch (InvalidOperationException)
            {
                // Unknown service: no object.
            }

            return new ManagementObjectCollection(objects);
        }

        public void Dispose()
        {
        }

        /// <summary>Quotes an argument unless it is plain, escaping the backslashes and quotes in it.</summary>
        private static string Quote(string argument)
        {
            return Regex.IsMatch(argument, @"^[\w./:=,+@%-]+$") ? argument : "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> m_objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            m_objects = objects;
        }

        public int Count
        {
            get { return m_objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> m_properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            m_properties = properties;
        }

        public object this[string propertyName]
        {
            get { return m_properties[propertyName]; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(m_properties); }
        }

        public void Dispose()
        {
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> m_properties;

        internal PropertyDataCollection(Dictionary<string, object> properties)
        {
            m_properties = properties;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(m_properties[propertyName]); }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
