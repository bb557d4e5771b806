#region

using System;
using System.Collections.Generic;

#endregion

namespace QualaZo.Tools.Cuistot.Common.Logging {
    /// <summary>
    /// Interface defined to for  different type of logging object
    /// </summary>
    /// <remarks>This is meant to be  contract that will be implemented by logging target object</remarks>
    public interface ILogStore {
        /// <summary>
        /// Message producer  to provided critical event
        /// </summary>
        /// <param name="timeOfEvent">A  date  and  time with  an offset</param>
        /// <param name="method">A method in a  class matching  criteria</param>
        /// <param name="line">A line in class matching  criteria</param>
        /// <param name="sourceFile">A file that match the method</param>
        /// <param name="source">Source provided on registering at logger factory instance</param>
        /// <param name="criticalMessage">A critical event message to be tracked in log</param>
        /// <param name="additionalInfo">A dictionary  for additional arguments to be track at  log</param>
        /// <param name="exception">An exception instance if any</param>
        /// <remarks>Indicates a critical failure in the program. This would be the highest order level of event to be logged.</remarks>
        void CriticalProduced(DateTimeOffset timeOfEvent, string method, int line, string sourceFile,
            string source,
            string criticalMessage, IDictionary<string, string> additionalInfo, Exception exception);

        /// <summary>
        /// Message  producer for  producing error event
        /// </summary>
        /// <param name="timeOfEvent">A  date  and  time with  an offset</param>
        /// <param name="method">A method in a  class matching  criteria</param>
        /// <param name="line">A line in class matching  criteria</param>
        /// <param name="sourceFile">A file that match the method</param>
        /// <param name="source">Source provided on registering at logger factory instance</param>
        /// <param name="errorMessage">A Error message string</param>
        /// <param name="additionalInfo">A dictionary  for additional arguments to be track at  log</param>
        /// <param name="exception">An exception instance if any</param>
        /// <remarks>
        /// The application or host process generated a recoverable error. This would be the second highest order level
        /// of event to be logged.
        /// </remarks>
        void ErrorProduced(DateTimeOffset timeOfEvent, string method, int line, string sourceFile, string source,
            string errorMessage, IDictionary<string, string> additionalInfo, Exception exception);

        /// <summary>
        /// Provide informative message 
        /// </summary>
        /// <param name="timeOfEvent">A  date  and  time with  an offset</param>
        /// <param name="method">A method in a  class matching  criteria</param>
        /// <param name="line">A line in class matching  criteria</param>
        /// <param name="sourceFile">A file that match the method</param>
        /// <param name="source">Source provided on registering at logger factory instance</param>
        /// <param name="informativeMessage">A message of informative event that to be logged in store</param>
        /// <param name="additionalInfo">A dictionary  for additional arguments to be track at  log</param>
        /// <remarks>
        /// The application or host process generated an informative message. This would be the third highest order level to
        /// be logged.
        /// </remarks>
        void InformationProduced(DateTimeOffset timeOfEvent, string method, int line, string sourceFile, string source,
            string informativeMessage, IDictionary<string, string> additionalInfo);

        /// <summary>
        /// Message  oriented to be logged for performance
        /// </summary>
        /// <param name="timeOfEvent">A  date  and  time with  an offset</param>
        /// <param name="method">A method in a  class matching  criteria</param>
        /// <param name="line">A line in class matching  criteria</param>
        /// <param name="sourceFile">A file that match the method</param>
        /// <param name="source">Source provided on registering at logger factory instance</param>
        /// <param name="performanceMessage">A message for performance statistics </param>
        /// <param name="additionalInfo">A dictionary  for additional arguments to be track at  log</param>
        /// <param name="startedAt">A date and time offset of event tracking (StopWatch)  started</param>
        /// <param name="totalMilliseconds">A  total milliseconds of tracked progress being stopped</param>
        /// <remarks>The application or host process generated a performance event.</remarks>
        void PerformanceProduced(DateTimeOffset timeOfEvent, string method, int line, string sourceFile,
            string source,
            string performanceMessage, IDictionary<string, string> additionalInfo, DateTimeOffset startedAt,
            double totalMilliseconds);

        /// <summary>
        /// Message  oriented to be logged for debugging purpose
        /// </summary>
        /// <param name="timeOfEvent">A  date  and  time with  an offset</param>
        /// <param name="method">A method in a  class matching  criteria</param>
        /// <param name="line">A line in class matching  criteria</param>
        /// <param name="sourceFile">A file that match the method</param>
        /// <param name="source">Source provided on registering at logger factory instance</param>
        /// <param name="traceMessage">A message for debugging purpose</param>
        /// <param name="additionalInfo">A dictionary  for additional arguments to be track at  log</param>
        /// <remarks>
        /// The application or host process generated a trace event.
        /// </remarks>
        void TraceProduced(DateTimeOffset timeOfEvent, string method, int line, string sourceFile, string source,
            string traceMessage, IDictionary<string, string> additionalInfo);

        /// <summary>
        /// Message  oriented to be logged for  warning critical criteria matched
        /// </summary>
        /// <param name="timeOfEvent">A  date  and  time with  an offset</param>
        /// <param name="method">A method in a  class matching  criteria</param>
        /// <param name="line">A line in class matching  criteria</param>
        /// <param name="sourceFile">A file that match the method</param>
        /// <param name="source">Source provided on registering at logger factory instance</param>
        /// <param name="warningMessage">A message for  critical being met</param>
        /// <param name="additionalInfo">A dictionary  for additional arguments to be track at  log</param>
        /// <remarks>The application or host process generated an warning event.</remarks>
        void WarningProduced(DateTimeOffset timeOfEvent, string method, int line, string sourceFile, string source,
            string warningMessage, IDictionary<string, string> additionalInfo);
    }
}
