/*
 * Declares a logger contract for errors, warnings and performance messages with an activity check,
 * plus a disposable file variant with a settable maximum entry count.
 */
using System;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    internal interface ILowOverheadLogger
    {
        bool IsSourceActive { get; }

        void LogErrorAndBackupOnce(string message, Exception exception, string errorMessage);

        void CheckIfLogIsActive();

        void LogPerformance(string message);

        void LogWarning(string message, Exception exception);
    }

    internal interface ILowOverheadFileLogger : ILowOverheadLogger, IDisposable
    {
        int MaxEntryCount { get; set; }
    }
}
