using System.Threading;
namespace EvoInterfaceControl.Utilities
{
    /// <summary>
    /// Wrapper around the Sleep call.
    /// This wrapper exist in order to simplify the diagnostic of hangs.
    /// If a thread hardly hangs in a traditional Thread.Sleep,
    /// searching the dump will be quite difficult because of multiple dispatching.
    /// 
    /// Also, having a dedicated class with a method allow hook for sleep function.
    /// For example CLR detoured it.
    /// </summary>
    internal static class SleepUtilities
    {
        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}
