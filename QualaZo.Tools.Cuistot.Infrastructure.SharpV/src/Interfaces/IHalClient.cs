/*
 * Defines a HAL connection: connect with a timeout, read the service version, and get or set three
 * boolean hardware flags.
 */
using System;

namespace QualaZo.Tools.Cuistot.Infrastructure.SharpV.Interfaces;

public interface IHalClient : IDisposable
{
    void Connect(int timeout);
    string GetHalServiceVersion();
    bool GetEnableHealthMonitor();
    void SetEnableHealthMonitor(bool state);
    bool GetStatusLedUpdateMode();
    void SetStatusLedUpdateMode(bool state);
    bool GetEnableWatchdog();
    void SetEnableWatchdog(bool state);
}
