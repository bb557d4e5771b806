using System;
using System.Timers;

namespace Lantedor.Utils
{
    /// <summary>
    /// Defines a timer raising elapsed events at a given interval
    /// </summary>
    public interface ITimer : IDisposable
    {
        bool AutoReset
        {
            get;
            set;
        }

        bool Enabled
        {
            get;
            set;
        }

        double Interval
        {
            get;
            set;
        }

        event ElapsedEventHandler Elapsed;

        void Close();

        void Start();

        void Stop();
    }
}
