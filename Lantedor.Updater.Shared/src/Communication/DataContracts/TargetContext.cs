/*
 * Describes one deployment target: a host, the type of application on it, the manifest being
 * deployed and its result. It also records progress into the last notification sent for it. Each
 * Report method builds a typed progress object and passes it to UpdateProgress. UpdateProgress
 * replaces the notification's progress and carries over the previous Id when the new progress
 * counts as the same step. Equality and hashing depend only on the host.
 */
using System;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    /// <summary>
    /// Represents the deployment of a package to an application of a host.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared",
                  Name = "TargetContext")]
    public sealed class TargetContext
    {
        /// <summary>
        /// The application for which this target context is referring to.
        /// </summary>
        public Application Application
        {
            // Looked up from the host on every read, so it reflects the host's current application
            // list and returns null when the host has no application of this type.
            get { return Host.GetApplication(ApplicationType); }
        }

        /// <summary>
        /// Gets the type of the application.
        /// </summary>
        [DataMember]
        public Enumerations.ApplicationType ApplicationType { get; set; }

        /// <summary>
        /// Hardware with a running <see cref="Application"/>.
        /// </summary>
        [DataMember]
        public Host Host { get; set; }

        /// <summary>
        /// Reference to the last notification associated with this context.
        /// </summary>
        [IgnoreDataMember]
        public Messaging.Provider.ProviderStatusNotification LastNotificationSent { get; set; }

        /// <summary>
        /// The manifest of the package being deployed.
        /// </summary>
        [DataMember]
        public Manifest Manifest { get; set; }

        /// <summary>
        /// The current upgrade/downgrade result for the <see cref="Application"/>.
        /// </summary>
        [DataMember]
        public Result Result { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TargetContext"/> class.
        /// </summary>
        public TargetContext()
        {
            // A new context starts with a Result object instead of null.
            Result = new Result();
        }

        /// <summary>
        /// Verifies if the given object is equal to this one.
        /// </summary>
        public override bool Equals(object obj)
        {
            TargetContext targetContext = obj as TargetContext;
            // Only the hosts are compared, so two contexts for different applications or manifests
            // on the same host are equal.
            return targetContext != null && targetContext.Host.Equals(Host);
        }

        /// <summary>
        /// Returns the hash code of this object.
        /// </summary>
        public override int GetHashCode()
        {
            // Matches Equals by hashing only the host.
            return Host.GetHashCode();
        }

        /// <summary>
        /// The counts are copied into the progress as given, and nothing checks that numberOfFiles
        /// stays within totalNumberOfFiles.
        /// </summary>
        public void ReportFileCopy(string fileName, UInt32 totalNumberOfFiles, UInt32 numberOfFiles, bool? success)
        {
            UpdateProgress(new Notifications.CopyFilesProgress
                           {
                               FileName = fileName,
                               TotalNumberOfFiles = totalNumberOfFiles,
                               NumberOfFiles = numberOfFiles,
                               Success = success,
                           });
        }

        public void ReportFileRevert(string fileName, UInt32 totalNumberOfFiles, UInt32 numberOfFiles, bool? success)
        {
            UpdateProgress(new Notifications.RevertFilesProgress
                           {
                               FileName = fileName,
                               TotalNumberOfFiles = totalNumberOfFiles,
                               NumberOfFiles = numberOfFiles,
                               Success = success,
                           });
        }

        /// <summary>
        /// The duration is stored in the progress's Timeout property.
        /// </summary>
        public void ReportServiceStart(string serviceName, bool? success, TimeSpan duration)
        {
            UpdateProgress(new Notifications.StartServiceProgress
                           {
                               ServiceName = serviceName,
                               Success = success,
                               Timeout = duration,
                           });
        }

        public void ReportServiceStop(string serviceName, bool? success, TimeSpan duration)
        {
            UpdateProgress(new Notifications.StopServiceProgress
                           {
                               ServiceName = serviceName,
                               Success = success,
                               Timeout = duration,
                           });
        }

        public void ReportWaitForGreetings(string applicationName, bool? success, TimeSpan duration)
        {
            UpdateProgress(new Notifications.WaitForGreetingsProgress
                           {
                               ApplicationName = applicationName,
                               Success = success,
                               Timeout = duration,
                           });
        }

        /// <summary>
        /// Shared by every Report method.
        /// </summary>
        private void UpdateProgress(Notifications.Progress newProgress)
        {
            // With no notification assigned yet, the report is discarded without error.
            if (LastNotificationSent == null) return;

            // When IsSameProgress holds, the new progress takes the old Id, so repeated reports
            // for one step share an Id. Otherwise the new progress keeps the Id it was created
            // with.
            if (LastNotificationSent.Progress.IsSameProgress(newProgress))
            {
                newProgress.Id = LastNotificationSent.Progress.Id;
            }

            // The notification object is changed in place, so any code holding a reference to it
            // sees the new progress.
            LastNotificationSent.Progress = newProgress;
        }
    }
}
