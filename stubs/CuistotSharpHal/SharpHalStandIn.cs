// Stand-in for the Sharp HAL service (Sharp.Hal.Server) on its named pipe "SharpService": one text line
// "Command(arg,...)" in, one reply line out, "Error: ..." for a command it does not know. It serves the
// commands Cuistot's HAL client sends (GetVersion, Get/SetEnableWatchdog, Get/SetStatusLedUpdateMode,
// Get/SetEnableHealthMonitor) and keeps the three device states in hal-state.txt of the stand-in state
// folder (CUISTOT_STANDIN_STATE, default: cuistot-standins in the temporary folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Cuistot.SharpHalStandIn
{
    public static class SharpHalServer
    {
        public const string PipeName = "SharpService";

        private static readonly object s_lock = new object();

        private static string StatePath => Path.Combine(
            Environment.GetEnvironmentVariable("CUISTOT_STANDIN_STATE") ?? Path.Combine(Path.GetTempPath(), "cuistot-standins"),
            "hal-state.txt");

        public static void Main()
        {
            Console.WriteLine($"Sharp HAL stand-in serving pipe '{PipeName}'; state in {StatePath}. Ctrl+C stops it.");
            using (var stop = new CancellationTokenSource())
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Cancel(); };
                RunAsync(stop.Token).GetAwaiter().GetResult();
            }
        }

        /// <summary>Serves each client on its own task, with the next instance listening already, until canceled.</summary>
        public static async Task RunAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    pipe.Dispose();
                    return;
                }

                _ = Task.Run(() => ServeAsync(pipe));
            }
        }

        private static async Task ServeAsync(NamedPipeServerStream pipe)
        {
            using (pipe)
            using (var reader = new StreamReader(pipe))
            using (var writer = new StreamWriter(pipe) { AutoFlush = true })
            {
                try
                {
                    string line;
                    while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                    {
                        await writer.WriteLineAsync(Answer(line)).ConfigureAwait(false);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        public static string Answer(string command)
        {
            var parts = command.Split('(', ')');
            var arguments = parts.Length > 1 && parts[1].Length > 0 ? parts[1].Split(',') : new string[0];
            switch (parts[0])
            {
                case "GetVersion":
                    return typeof(SharpHalServer).Assembly.GetName().Version.ToString();
                case "GetEnableWatchdog":
                case "GetStatusLedUpdateMode":
                case "GetEnableHealthMonitor":
                    return Get(parts[0].Substring(3)).ToString();
                case "SetEnableWatchdog":
                case "SetStatusLedUpdateMode":
                case "SetEnableHealthMonitor":
                    if (arguments.Length == 0)
                    {
                        return string.Empty;
                    }

                    if (!bool.TryParse(arguments[0], out var state))
                    {
                        return $"Error: '{arguments[0]}' is not a boolean.";
                    }

                    Set(parts[0].Substring(3), state);
                    return state.ToString();
                default:
                    return "Error: invalid command";
            }
        }

        private static Dictionary<string, bool> Load()
        {
            return File.Exists(StatePath)
                ? File.ReadAllLines(StatePath).Select(l => l.Split('=')).ToDictionary(p => p[0], p => bool.Parse(p[1]))
                : new Dictionary<string, bool>();
        }

        private static bool Get(string name)
        {
            lock (s_lock)
            {
                return Load().TryGetValue(name, out var value) && value;
            }
        }

        private static void Set(string name, bool value)
        {
            lock (s_lock)
            {
                var states = Load();
                states[name] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
                File.WriteAllLines(StatePath, states.Select(p => $"{p.Key}={p.Value}"));
            }
        }
    }
}
