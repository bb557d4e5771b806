/*
 * Turns update progress objects into the event records that report status to clients. The general
 * From(Progress) overload checks the runtime type and passes the object to the matching typed
 * overload. Each typed overload copies the id, maps the nullable Success flag to a result, and
 * writes display text. Service and greeting steps also copy their timeout as the remaining time.
 */
using System;

using Lantedor.Updater.Shared.Communication.DataContracts.Notifications;
using Lantedor.WebUpdater.DataContracts;
using Lantedor.WebUpdater.DataContracts.Events;

namespace Lantedor.WebUpdater
{
    /// <summary>
    /// The sole purpose of this class is to control how a progress is transformed into an event.
    /// </summary>
    internal static class ProgressToEventInfoConverter
    {
        /// <summary>
        /// Success maps three ways: null gives InProgress, true gives Success and false gives
        /// Failure, so a step reports as running until its flag is set.
        /// </summary>
        public static EventInfo From(CopyFilesProgress copyFilesProgress)
        {
            EventInfo eventInfo = new EventInfo();
            eventInfo.EventId = copyFilesProgress.Id;
            eventInfo.Result = copyFilesProgress.Success == null
                ? OperationResult.InProgress
                : copyFilesProgress.Success.GetValueOrDefault() && copyFilesProgress.Success != null ? OperationResult.Success : OperationResult.Failure;
            // The 00# format pads counts to at least three digits without cutting longer ones, so
            // 7 of 120 reads "Copying files... 007/120" and 1234 stays "1234".
            eventInfo.Text = string.Format("Copying files... {0:00#}/{1:00#}", copyFilesProgress.NumberOfFiles, copyFilesProgress.TotalNumberOfFiles);
            return eventInfo;
        }

        public static EventInfo From(RevertFilesProgress revertFilesProgress)
        {
            EventInfo eventInfo = new EventInfo();
            eventInfo.EventId = revertFilesProgress.Id;
            eventInfo.Result = revertFilesProgress.Success == null
                ? OperationResult.InProgress
                : revertFilesProgress.Success.GetValueOrDefault() && revertFilesProgress.Success != null ? OperationResult.Success : OperationResult.Failure;
            eventInfo.Text = string.Format("Reverting files... {0:00#}/{1:00#}", revertFilesProgress.NumberOfFiles, revertFilesProgress.TotalNumberOfFiles);
            return eventInfo;
        }

        public static EventInfo From(StartServiceProgress startServiceProgress)
        {
            EventInfo eventInfo = new EventInfo();
            eventInfo.EventId = startServiceProgress.Id;
            eventInfo.Result = startServiceProgress.Success == null
                ? OperationResult.InProgress
                : startServiceProgress.Success.GetValueOrDefault() && startServiceProgress.Success != null
                    ? OperationResult.Success
                    : OperationResult.Failure;
            eventInfo.Text = string.Format("Starting service {0}...", startServiceProgress.ServiceName);
            // Unlike the file steps, the service and greeting steps also pass their Timeout on, so
            // clients can show the time left.
            eventInfo.RemainingTime = startServiceProgress.Timeout;
            return eventInfo;
        }

        /// <summary>
        /// Overloads are chosen at compile time, so a value typed as Progress lands here. The cast
        /// to the subtype then picks the specific overload. NullProgress gives null, so callers
        /// must handle a null event, and any other subtype throws NotSupportedException. A null
        /// argument fails every type test and then throws NullReferenceException at GetType.
        /// </summary>
        public static EventInfo From(Progress progress)
        {
            if (progress is CopyFilesProgress)
            {
                return From(progress as CopyFilesProgress);
            }

            if (progress is RevertFilesProgress)
            {
                return From(progress as RevertFilesProgress);
            }

            if (progress is StartServiceProgress)
            {
                return From(progress as StartServiceProgress);
            }

            if (progress is StopServiceProgress)
            {
                return From(progress as StopServiceProgress);
            }

            if (progress is WaitForGreetingsProgress)
            {
                return From(progress as WaitForGreetingsProgress);
            }

            if (progress is NullProgress)
            {
                return null;
            }
            
            throw new NotSupportedException(string.Format("StatusProgressStep of type {0} is not supported.", progress.GetType().Name));
        }

        public static EventInfo From(StopServiceProgress stopServiceProgress)
        {
            EventInfo eventInfo = new EventInfo();
            eventInfo.EventId = stopServiceProgress.Id;
            eventInfo.Result = stopServiceProgress.Success == null
                ? OperationResult.InProgress
                : stopServiceProgress.Success.GetValueOrDefault() && stopServiceProgress.Success != null ? OperationResult.Success : OperationResult.Failure;
            eventInfo.Text = string.Format("Stopping service {0}...", stopServiceProgress.ServiceName);
            eventInfo.RemainingTime = stopServiceProgress.Timeout;
            return eventInfo;
        }

        /// <summary>
        /// The text names the application that must reconnect, and Timeout becomes the remaining
        /// time, as with the service steps.
        /// </summary>
        public static EventInfo From(WaitForGreetingsProgress waitForGreetingsProgress)
        {
            EventInfo eventInfo = new EventInfo();
            eventInfo.EventId = waitForGreetingsProgress.Id;
            eventInfo.Result = waitForGreetingsProgress.Success == null
                ? OperationResult.InProgress
                : waitForGreetingsProgress.Success.GetValueOrDefault() && waitForGreetingsProgress.Success != null ? OperationResult.Success : OperationResult.Failure;
            eventInfo.Text = string.Format("Waiting for {0} to reconnect the updater service...", waitForGreetingsProgress.ApplicationName);
            eventInfo.RemainingTime = waitForGreetingsProgress.Timeout;
            return eventInfo;
        }
    }
}
