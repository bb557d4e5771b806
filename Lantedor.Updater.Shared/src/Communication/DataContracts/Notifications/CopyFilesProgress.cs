/*
 * Progress notification for a file copy step, carrying the current file name, files done against
 * the total, and an optional success flag. Step matching ignores all of these fields, so a run of
 * per-file updates counts as one ongoing step.
 */
using System;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts.Notifications
{
    [DataContract(Name = "CopyFilesProgress", Namespace = "http://www.lantedor.com/Qualazo/2014/01")]
    [Serializable]
    public sealed class CopyFilesProgress : Progress
    {
        /// <summary>
        /// Name of the file being copied.
        /// </summary>
        [DataMember(Name = "FileName")]
        public string FileName
        {
            get;
            set;
        }

        /// <summary>
        /// Number of file already copied.
        /// </summary>
        [DataMember(Name = "NumberOfFiles")]
        public uint NumberOfFiles
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so three states are sent: true, false or unset.
        /// </summary>
        [DataMember(Name = "Success")]
        public bool? Success
        {
            get;
            set;
        }

        /// <summary>
        /// Total number of file to copy.
        /// </summary>
        [DataMember(Name = "TotalNumberOfFiles")]
        public uint TotalNumberOfFiles
        {
            get;
            set;
        }

        /// <summary>
        /// Matches on type only: copying file A at 1 of 10 and file B at 9 of 10 are the same
        /// progress; null or any other Progress subtype gives false.
        /// </summary>
        public override bool IsSameProgress(Progress otherProgress)
        {
            if (otherProgress == null)
            {
                return false;
            }

            var otherCopyFilesProgress = otherProgress as CopyFilesProgress;
            return otherCopyFilesProgress != null;
        }
    }
}
