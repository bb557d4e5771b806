/*
 * Runs the action through UnhandledException.TryCatch, then returns false.
 */
using System;

namespace Lantedor
{
    public static class DontCatch
    {
        public static bool This(Action action)
        {
            UnhandledException.TryCatch(action);
            return false;
        }
    }
}
