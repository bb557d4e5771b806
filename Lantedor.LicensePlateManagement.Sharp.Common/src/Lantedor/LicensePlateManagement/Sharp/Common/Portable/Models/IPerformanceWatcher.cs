/*
 * Disposable watcher with an explicit timer start and stop that returns a SystemPerformance
 * snapshot on request.
 */
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Portable.Models
{
    public interface IPerformanceWatcher : IDisposable
    {
        SystemPerformance GetSystemPerformance();

        void StartTimer();

        void StopTimer();
    }
}
