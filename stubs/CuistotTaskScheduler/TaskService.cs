// Stand-in for the Windows Task Scheduler service as the TaskScheduler package (Microsoft.Win32.TaskScheduler)
// presents it, with the members Cuistot calls: the scheduled tasks are kept in tasks.tsv of the folder named by
// the CUISTOT_STANDIN_STATE environment variable (default: cuistot-standins in the temporary folder), one line
// per task: its path (e.g. \Microsoft\Windows\Defrag\ScheduledDefrag) and whether it is enabled (True/False).
// Task paths are case-insensitive and a name alone names a task of the root folder, as in Windows.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public sealed class TaskService : IDisposable
    {
        internal static string TablePath => Path.Combine(
            Environment.GetEnvironmentVariable("CUISTOT_STANDIN_STATE") ?? Path.Combine(Path.GetTempPath(), "cuistot-standins"),
            "tasks.tsv");

        internal static string Normalize(string taskPath) => "\\" + taskPath.Trim().TrimStart('\\');

        /// <summary>The task registered at <paramref name="taskPath"/>, or null when there is none.</summary>
        public Task GetTask(string taskPath)
        {
            if (!File.Exists(TablePath))
            {
                return null;
            }

            var row = File.ReadAllLines(TablePath)
                .Select(line => line.Split('\t'))
                .FirstOrDefault(fields => string.Equals(Normalize(fields[0]), Normalize(taskPath), StringComparison.OrdinalIgnoreCase));
            return row == null ? null : new Task(Normalize(row[0]), !string.Equals(row.ElementAtOrDefault(1), "False", StringComparison.OrdinalIgnoreCase));
        }

        public void Dispose()
        {
        }
    }

    public sealed class Task
    {
        internal Task(string path, bool enabled)
        {
            Path = path;
            Definition = new TaskDefinition { Settings = new TaskSettings { Enabled = enabled } };
        }

        public string Path { get; }

        public TaskDefinition Definition { get; }

        /// <summary>Writes the changed definition back to the task table.</summary>
        public void RegisterChanges()
        {
            var lines = File.ReadAllLines(TaskService.TablePath)
                .Select(line => string.Equals(TaskService.Normalize(line.Split('\t')[0]), Path, StringComparison.OrdinalIgnoreCase)
                    ? $"{Path}\t{Definition.Settings.Enabled}"
                    : line);
            File.WriteAllLines(TaskService.TablePath, lines);
        }
    }

    public sealed class TaskDefinition
    {
        public TaskSettings Settings { get; internal set; }
    }

    public sealed class TaskSettings
    {
        public bool Enabled { get; set; }
    }
}
