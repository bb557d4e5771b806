/*
 * Disposable watcher whose timer is started and stopped explicitly and which returns a
 * LastActivities snapshot on request.
 */
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Portable.Models
{
    public interface ILastActivitiesWatcher : IDisposable
    {
        LastActivities GetLastActivities();

        void StartTimer();

        void StopTimer();
    }
}
