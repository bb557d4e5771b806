/*
 * Turns System.Diagnostics trace calls into calls on the central logger. RegisterTraceSource
 * attaches the listener to a TraceSource and registers that source's name. After that, each
 * TraceData or TraceEvent call flattens its payload into one string, and TraceMessage picks the
 * logger method from the event type. Plain Write and WriteLine output is dropped.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;


// ReSharper disable RedundantNameQualifier
namespace Lantedor.LicensePlateManagement.Sharp.Common.Diagnostics
{
    using Logger = Lantedor.LicensePlateManagement.Logger.Log;

    /// <summary>
    /// Represent a trace log client writer that will subscribe log into the announced source.
    /// It's the classic one for Sharp and matches exactly the number of source we currently use.
    /// </summary>
    public class LogClientWriterTraceListener : TraceListener
    {
        #region Virtual Methods

        public virtual void RegisterTraceSource(TraceSource source, bool isActive = false)
        {
            source.Listeners.Add(this);
            // The name registered here is the TraceSource Name, the same string a TraceSource
            // passes as source to the overrides below.
            Logger.RegisterSourceIfNecessary(source.Name, isActive);
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            string message = string.Empty;
            // A null payload logs an empty message instead of failing.
            if (data != null)
            {
                message = data.ToString();
            }

            TraceMessage(source, eventType, message);
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
        {
            var builder = new StringBuilder();

            if (data != null)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // Items are joined with ", ", and a null item leaves an empty slot; for
                    // example, {1, null, "x"} becomes "1, , x".
                    if (i != 0)
                    {
                        builder.Append(", ");
                    }

                    if (data[i] != null)
                    {
                        builder.Append(data[i]);
                    }
                }
            }

            TraceMessage(source, eventType, builder.ToString());
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // Without args, the format text is logged as is, so braces in a plain message are not
            // parsed. With args, it is formatted with the invariant culture, so numbers and dates
            // do not depend on the machine locale.
            if (args != null)
            {
                TraceMessage(source, eventType, string.Format(CultureInfo.InvariantCulture, format, args));
            }
            else
            {
                TraceMessage(source, eventType, format);
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            TraceMessage(source, eventType, message);
        }

        /// <summary>
        /// Empty overrides: plain Write and WriteLine text reaching this listener is discarded.
        /// </summary>
        public override void Write(string message)
        {
        }

        public override void WriteLine(string message)
        {
        }

        #endregion Virtual Methods

        #region Methods

        private void TraceMessage(string source, TraceEventType eventType, string message)
        {
            switch (eventType)
            {
                // Critical and Error both log as errors, and Verbose logs as debug.
                case TraceEventType.Critical:
                    Logger.LogError(source, message);
                    break;
                case TraceEventType.Error:
                    Logger.LogError(source, message);
                    break;
                case TraceEventType.Information:
                    Logger.LogInformation(source, message);                    
                    break;
                case TraceEventType.Verbose:
                    Logger.LogDebug(source, message);
                    break;
                case TraceEventType.Warning:
                    Logger.LogWarning(source, message);
                    break;
                // The remaining event types (Start, Stop, Suspend, Resume and Transfer) go to the
                // performance log.
                default:
                    Logger.LogPerformance(source, message);
                    break;
            }
        }

        #endregion Methods
    }
}
