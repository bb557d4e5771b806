/*
 * I/O state watcher with StartTimer and StopTimer, and GetStates to read the current IoStates.
 */
using System;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Models
{
    public interface IIoWatcher : IDisposable
    {
        IoStates GetStates();
        void StartTimer();
        void StopTimer();
    }
}
