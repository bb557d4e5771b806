using System;
using Lantedor.Updater.Shared.Entities;

namespace Lantedor.Updater.Handlers.Diagnostics
{
    /// <summary>
    /// Handles the ReportProgress
    /// </summary>
    public interface IProgressReport
    {
        /// <summary>
        /// Gets the Transcript
        /// </summary>
        Transcript Transcript { get; }
        
        /// <summary>
        /// Pings the updater
        /// </summary>
        void Ping();

        /// <summary>
        /// Reports a file copy.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <param name="totalNumberOfFiles">The total number of files to copy.</param>
        /// <param name="numberOfFiles">The number of files copied so far.</param>
        /// <param name="success">The success of an operation. Pass null if the operation is still in progress.</param>
        void ReportFileCopy(string fileName, uint totalNumberOfFiles, uint numberOfFiles, bool? success = null);

        /// <summary>
        /// Reports a file revert.
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <param name="totalNumberOfFiles">The total number of files to revert.</param>
        /// <param name="numberOfFiles">The number of files reverted so far.</param>
        /// <param name="success">The success of an operation. Pass null if the operation is still in progress.</param>
        void ReportFileRevert(string fileName, uint totalNumberOfFiles, uint numberOfFiles, bool? success);

        /// <summary>
        /// Reports the start of a service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="success">The success of an operation. Pass null if the operation is still in progress.</param>
        /// <param name="timeout">The timeout for the service to start.</param>
        void ReportServiceStart(string serviceName, bool? success, TimeSpan timeout);

        /// <summary>
        /// Reports the stop of a service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="success">The success of an operation. Pass null if the operation is still in progress.</param>
        /// <param name="timeout">The timeout for the service to stop.</param>
        void ReportServiceStop(string serviceName, bool? success, TimeSpan timeout);

        /// <summary>
        /// Reports the restart of an application.
        /// </summary>
        /// <param name="applicationName">The application name.</param>
        /// <param name="success">The success of an operation. Pass null if the operation is still in progress.</param>
        /// <param name="timeout">The restart timeout.</param>
        void ReportWaitForGreetings(string applicationName, bool? success, TimeSpan timeout);
    }
}
