/*
 * Gives one running instruction its access to the package run: logging tagged with that
 * instruction, variable lookup, progress and vector-update notifications, and the reboot and abort
 * flags kept by the runner context. The constructor names a logger after the instruction, captures
 * fixed log details and starts a stopwatch; Dispose stops it and writes the
 * Instruction_Execution_Time performance entry, so the measured time runs from construction to
 * disposal. Reads go to a fixed set of $GLOBAL_ names or to the vector repository for the current
 * package execution, while writes are only published through the mediator.
 */
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Notifications.Package;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using QualaZo.Tools.Cuistot.Common.Helpers;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Domain.ValueObjects;
using MediatR;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Wrappers
{
    public class InstructionExecutionContext : IDisposable, IInstructionExecutionContext
    {
        private const string PerfCounterRuntime = "Instruction_Execution_Time";
        /// <summary>
        /// Instruction type, description, id and runner mode, built once in the constructor;
        /// GetLogDetails copies it for every log call, so it is never changed afterwards.
        /// </summary>
        private readonly Dictionary<string, object> m_additionalDetails;

        private readonly Configuration m_configuration;
        private readonly IRunnerContext m_context;
        private readonly IDateTimeProvider m_dateTimeProvider;
        private readonly IInstruction m_instruction;
        private readonly int m_line;
        private readonly ILog m_log;
        private readonly IMediator m_mediator;
        /// <summary>
        /// Caller member, line and file of whoever created the context, filled by the caller-info
        /// attributes and reported only in the Dispose performance entry.
        /// </summary>
        private readonly string m_method;
        private readonly string m_sourceFile;
        /// <summary>
        /// Start time recorded in the performance entry; the duration itself comes from m_timer.
        /// </summary>
        private readonly DateTimeOffset m_startedAt;
        private readonly Stopwatch m_timer;
        private readonly IVectorRepository m_vectorRepository;

        public InstructionExecutionContext(IRunnerContext context,
            IInstruction instruction,
            ILogger logger,
            IMediator mediator,
            IOptions<Configuration> configuration,
            IDateTimeProvider dateTimeProvider,
            IVectorRepository vectorRepository,
            [CallerMemberName] string method = null,
            [CallerLineNumber] int line = 0,
            [CallerFilePath] string sourceFile = null)
        {
            m_context = context;
            m_mediator = mediator;
            m_dateTimeProvider = dateTimeProvider;
            m_instruction = instruction;
            m_vectorRepository = vectorRepository;
            // GetInstructionSourceName reads m_instruction, so that field must be assigned first.
            m_log = logger.GetLog(GetInstructionSourceName(m_instruction));
            m_method = method;
            m_line = line;
            m_sourceFile = sourceFile;
            m_configuration = configuration.Value;
            // GetAdditionalLogDetails reads m_instruction and m_context, so it must come after
            // both assignments.
            m_additionalDetails = GetAdditionalLogDetails();
            m_timer = new Stopwatch();
            m_startedAt = DateTimeOffset.UtcNow;

            m_timer.Start();
        }

        /// <summary>
        ///     Required to track "Instruction_Execution_Time" performance counter.
        /// </summary>
        public void Dispose()
        {
            m_timer?.Stop();

            // The fixed details are passed as they are, without the copy GetLogDetails makes.
            m_log?.Performance(PerfCounterRuntime, m_startedAt, m_timer?.Elapsed ?? default(TimeSpan), m_additionalDetails, m_method, m_line, m_sourceFile);
        }

        /// <summary>
        /// The log-level wrappers add no caller info of their own: method, line and sourceFile
        /// default to null and 0 unless the caller passes them, and additionalInfo is merged into a
        /// copy of the fixed details.
        /// </summary>
        [DebuggerStepThrough]
        public void Critical(string criticalMessage, Exception exception = null, IDictionary<string, object> additionalInfo = null, string method = null, int line = 0, string sourceFile = null)
        {
            m_log.Critical(criticalMessage, exception, GetLogDetails(additionalInfo), method, line, sourceFile);
        }

        [DebuggerStepThrough]
        public void Error(string errorMessage, Exception exception = null, IDictionary<string, object> additionalInfo = null, string method = null, int line = 0, string sourceFile = null)
        {
            m_log.Error(errorMessage, exception, GetLogDetails(additionalInfo), method, line, sourceFile);
        }

        public bool GetRebootOrShutdownFlag() => m_context.RebootOrShutdownFlag;

        public string GetRunnerRootPath() => m_context.PackageManifest.PackageRootPath;

        /// <summary>
        /// The switch compares exact, case-sensitive names including the '$': '$GLOBAL_packageId'
        /// returns the runner context's package id as text, while '$build' is read from the vector
        /// repository for the current package execution.
        /// </summary>
        public async Task<string> GetVariableValueAsync(string variableName)
        {
            string value;
            // Any name with this prefix is answered from configuration or the runner context and
            // never reaches the repository.
            if (variableName.StartsWith("$GLOBAL_"))
            {
                m_log.Trace($"Getting global variable '{variableName}'...");

                switch (variableName)
                {
                    case "$GLOBAL_currentTime":
                        // Uses the injected provider's UTC time in a pattern of digits and dashes
                        // only, with no colons or spaces.
                        value = m_dateTimeProvider.UtcNow.ToString("yyyy-MM-dd--HH-mm-ss");
                        break;

                    case "$GLOBAL_uploadsPath":
                        value = m_configuration.PackageUploadTransferPath;
                        break;

                    case "$GLOBAL_downloadsPath":
                        value = m_configuration.PackageDownloadTransferPath;
                        break;

                    case "$GLOBAL_packagesPath":
                        value = m_configuration.PackageStoragePath;
                        break;

                    case "$GLOBAL_packageName":
                        value = m_context.PackageManifest.PackageName;
                        break;

                    case "$GLOBAL_packageId":
                        value = m_context.PackageId.ToString();
                        break;

                    case "$GLOBAL_packageVersion":
                        value = m_context.PackageManifest.PackageVersion;
                        break;

                    case "$GLOBAL_packageFullPath":
                        value = m_context.PackageManifest.PackageBasePath;
                        break;

                    case "$GLOBAL_packageArchiveName":
                        value = m_context.PackageManifest.PackageArchiveName;
                        break;

                    case "$GLOBAL_packageArchiveFullPath":
                        value = m_context.PackageManifest.PackageArchivePath;
                        break;

                    case "$GLOBAL_cuistotVersion":
                    case "$GLOBAL_cuistotPath":
                    default:
                        // Any $GLOBAL_ name not handled above throws InstructionRuntimeException
                        // instead of returning null, so a misspelled global propagates an
                        // exception to the caller.
                        throw new InstructionRuntimeException($"Could not find global variable '{variableName}'.");
                }

                m_log.Trace($"Global variable '{variableName}' value is {StringHelpers.FormatAndTruncate(value)}");
            }
            else
            {
                // Non-global values are scoped by PackageExecutionId, so each package execution
                // sees its own variables.
                value = await m_vectorRepository.GetVariableValueAsync(m_context.PackageExecutionId, variableName).ConfigureAwait(false);
                m_log.Trace($"Variable '{variableName}' value is {StringHelpers.FormatAndTruncate(value)}");
            }

            return value;
        }

        [DebuggerStepThrough]
        public void Information(string informativeMessage, IDictionary<string, object> additionalInfo = null, string method = null, int line = 0, string sourceFile = null)
        {
            m_log.Information(informativeMessage, GetLogDetails(additionalInfo), method, line, sourceFile);
        }

        [DebuggerStepThrough]
        public void Performance(string performanceMessage, DateTimeOffset startedAt, TimeSpan elapsedTime, IDictionary<string, object> additionalInfo = null, string method = null, int line = 0, string sourceFile = null)
        {
            m_log.Performance(performanceMessage, startedAt, elapsedTime, GetLogDetails(additionalInfo), method, line, sourceFile);
        }

        public void RaiseRebootOrShutdownFlag()
        {
            m_log.Trace($"RebootOrShutdown flag was raised.");

            m_context.RaiseRebootOrShutdownFlag();
        }

        /// <summary>
        /// Pausing only raises the runner context's abort flag; this call does not interrupt the
        /// running instruction itself.
        /// </summary>
        public void RequestPause()
        {
            m_log.Trace($"Pause was requested. Execution will pause and service will shutdown gracefully.");

            m_context.RaiseAbortFlag();
        }

        /// <summary>
        /// Progress is published with the id of the instruction passed in, not the one this context
        /// was built for, and the percentage is forwarded without range checks, e.g. 150 is
        /// published as 150.
        /// </summary>
        public async Task SetProgressAsync(IInstruction instruction, double percentage)
        {
            m_log.Trace($"Instruction '{instruction.Description}' progress is now '{percentage}'. Execution '{m_context.PackageExecutionId}'.");

            await m_mediator.Publish(new PackageInstructionExecutionProgressedNotification
            {
                EntityId = m_context.PackageId,
                PackageExecutionId = m_context.PackageExecutionId,
                InstructionId = instruction.EntityId,
                NewProgress = percentage,
                TimeStampUtc = m_dateTimeProvider.UtcNow
            }).ConfigureAwait(false);
        }

        [DebuggerStepThrough]
        public void Trace(string traceMessage, IDictionary<string, object> additionalInfo = null, string method = null, int line = 0, string sourceFile = null)
        {
            m_log.Trace(traceMessage, GetLogDetails(additionalInfo), method, line, sourceFile);
        }

        /// <summary>
        /// No repository write happens here: the value is only published as a notification, so a
        /// later GetVariableValueAsync returns it only once a handler has stored it. A null value
        /// is published as null.
        /// </summary>
        public async Task UpdateOrCreateVectorAsync(string variableName, string serializedValue = null)
        {
            m_log.Trace($"Updating vector '{variableName}' value to {StringHelpers.FormatAndTruncate(serializedValue)}");

            await m_mediator.Publish(new PackageInstructionExecutionVectorValueUpdatedNotification
            {
                EntityId = m_context.PackageId,
                PackageExecutionId = m_context.PackageExecutionId,
                TimeStampUtc = m_dateTimeProvider.UtcNow,
                VectorName = variableName,
                Value = serializedValue,
            }).ConfigureAwait(false);
        }

        [DebuggerStepThrough]
        public void Warning(string warningMessage, IDictionary<string, object> additionalInfo = null, string method = null, int line = 0, string sourceFile = null)
        {
            m_log.Warning(warningMessage, GetLogDetails(additionalInfo), method, line, sourceFile);
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException on duplicate keys, so any additionalDetails
        /// passed in must not already hold the four keys added here; the constructor passes none.
        /// </summary>
        private Dictionary<string, object> GetAdditionalLogDetails(IDictionary<string, object> additionalDetails = null)
        {
            var details = additionalDetails == null ? new Dictionary<string, object>() : new Dictionary<string, object>(additionalDetails);

            details.Add("InstructionActionType", m_instruction.GetType());
            details.Add("InstructionActionDisplayName", m_instruction.Description);
            details.Add("InstructionActionEntityId", m_instruction.EntityId);
            details.Add("RunnerMode", m_context.Mode);

            return details;
        }

        /// <summary>
        /// Copies the fixed details for each call; an additionalInfo key that repeats one of them,
        /// such as RunnerMode, makes Add throw and the log call fail.
        /// </summary>
        private Dictionary<string, object> GetLogDetails(IDictionary<string, object> additionalInfo = null)
        {
            var logInfo = new Dictionary<string, object>(m_additionalDetails);

            if (additionalInfo != null)
            {
                foreach (var info in additionalInfo)
                {
                    logInfo.Add(info.Key, info.Value);
                }
            }

            return logInfo;
        }

        /// <summary>
        /// Builds a fixed-width log source name: the last 26 characters of the type's full name,
        /// right-padded to 26, prefixed by the entity id with at least three digits.
        /// </summary>
        private static string GetInstructionSourceName(IInstruction instruction)
        {
            var source = instruction.GetType().ToString();
            var entityId = instruction.EntityId;
            // Full names longer than 26 characters are cut from the left; e.g. id 7 with
            // 'Ns.Short' gives '007-Ns.Short' padded with spaces to 30 characters in all.
            var name = source.Substring(Math.Max(0, source.Length - 26));

            // This is to display even the shortest sources names.
            name = name.Length == 26 ? $"{entityId:D3}-{name}" : $"{entityId:D3}-{name,-26}";

            return name;
        }
    }
}
