/*
 * Log stream of the updater when no log file is kept (/NOFILELOG): every line goes to the console.
 */
using System;

namespace Lantedor.Sharp.Firmware
{
    internal class LogStreamConsole : ILogStream
    {
        public void WriteLine(string message)
        {
            Console.WriteLine(message);
        }
    }
}
