/*
 * Gives a running instruction what it may touch: leveled logging, reads and writes of variables by
 * name, the runner's root path, a reboot-or-shutdown flag and a pause request. Variable values
 * travel as strings in both directions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Wrappers
{
    public interface IInstructionExecutionContext
    {
        /// <summary>
        /// The caller attributes let the compiler fill the calling method, line and source file.
        /// Callers therefore pass only the message, an optional exception and extra data, and the
        /// same holds for every log method here.
        /// </summary>
        void Critical(string criticalMessage, Exception exception = null, IDictionary<string, object> additionalInfo = null, [CallerMemberName] string method = null, [CallerLineNumber] int line = 0, [CallerFilePath] string sourceFile = null);
        void Error(string errorMessage, Exception exception = null, IDictionary<string, object> additionalInfo = null, [CallerMemberName] string method = null, [CallerLineNumber] int line = 0, [CallerFilePath] string sourceFile = null);
        /// <summary>
        /// Paired with RaiseRebootOrShutdownFlag, and IRunnerContext carries a flag of the same
        /// name.
        /// </summary>
        bool GetRebootOrShutdownFlag();
        string GetRunnerRootPath();
        /// <summary>
        /// The value comes back as a string, so callers must convert it to any typed form they
        /// need.
        /// </summary>
        Task<string> GetVariableValueAsync(string variableName);
        void Information(string informativeMessage, IDictionary<string, object> additionalInfo = null, [CallerMemberName] string method = null, [CallerLineNumber] int line = 0, [CallerFilePath] string sourceFile = null);
        /// <summary>
        /// Unlike the other log methods, this one takes a start time and an elapsed duration for
        /// timing an operation.
        /// </summary>
        void Performance(string performanceMessage, DateTimeOffset startedAt, TimeSpan elapsedTime, IDictionary<string, object> additionalInfo = null, [CallerMemberName] string method = null, [CallerLineNumber] int line = 0, [CallerFilePath] string sourceFile = null);
        void RaiseRebootOrShutdownFlag();
        void RequestPause();
        void Trace(string traceMessage, IDictionary<string, object> additionalInfo = null, [CallerMemberName] string method = null, [CallerLineNumber] int line = 0, [CallerFilePath] string sourceFile = null);
        /// <summary>
        /// Takes the value already serialized to a string, the form that
        /// IVariableVector.SerializeValue returns.
        /// </summary>
        Task UpdateOrCreateVectorAsync(string variableName, string serializedValue);
        void Warning(string warningMessage, IDictionary<string, object> additionalInfo = null, [CallerMemberName] string method = null, [CallerLineNumber] int line = 0, [CallerFilePath] string sourceFile = null);
    }
}
