/*
 * Writes one line to the console in a chosen foreground color, or foreground and background
 * colors, then puts back the colors that were set before the call.
 */
using System;

namespace Lantedor
{
    public static class ConsoleTool
    {
        public static void WriteLine(string content, ConsoleColor color)
        {
            // set colors
            ConsoleColor oldColor = System.Console.ForegroundColor;
            System.Console.ForegroundColor = color;

            System.Console.WriteLine(content);

            // Restores the saved color, so later console output keeps the caller's color rather
            // than the one passed in.
            System.Console.ForegroundColor = oldColor;
        }

        public static void WriteLine(string content, ConsoleColor color, ConsoleColor backgroundColor)
        {
            // set colors
            ConsoleColor oldColor = System.Console.ForegroundColor;
            ConsoleColor oldBackgroundColor = System.Console.BackgroundColor;
            System.Console.ForegroundColor = color;
            System.Console.BackgroundColor = backgroundColor;

            System.Console.WriteLine(content);

            System.Console.ForegroundColor = oldColor;
            System.Console.BackgroundColor = oldBackgroundColor;
        }
    }
}
