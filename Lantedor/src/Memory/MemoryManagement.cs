/*
 * Asks Windows to trim the current process's working set through the psapi EmptyWorkingSet call,
 * ignoring its result and swallowing any exception so a failed trim never reaches the caller.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lantedor.Memory
{
    public static class MemoryManagement
    {
        [DllImport("psapi.dll")]
        private static extern bool EmptyWorkingSet(IntPtr hProcess);

        public static void EmptyWorkingSet()
        {
            try
            {
                var handle = Process.GetCurrentProcess().Handle;
                EmptyWorkingSet(handle);
            }
            catch
            {
            }
        }
    }
}
