/*
 * Progress notification for reverting files, shaped like the copy notification: current file name,
 * files reverted against the total, and an optional success flag. IsSameProgress compares only the
 * type, so all revert updates count as one step.
 */
using System;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts.Notifications
{
    [DataContract(Name = "RevertFilesProgress", Namespace = "http://www.lantedor.com/Qualazo/2014/01")]
    [Serializable]
    public sealed class RevertFilesProgress : Progress
    {
        /// <summary>
        /// Name of the file being reverted.
        /// </summary>
        [DataMember(Name = "FileName")]
        public string FileName 
        {
            get;
            set;
        }

        /// <summary>
        /// Number of file already reverted.
        /// </summary>
        [DataMember(Name = "NumberOfFiles")]
        public uint NumberOfFiles 
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so a notification can carry true, false or no outcome.
        /// </summary>
        [DataMember(Name = "Success")]
        public bool? Success
        {
            get;
            set;
        }

        /// <summary>
        /// Total number of file to revert.
        /// </summary>
        [DataMember(Name = "TotalNumberOfFiles")]
        public uint TotalNumberOfFiles
        {
            get;
            set;
        }

        /// <summary>
        /// Type-only match: reverting file A at 2 of 5 and file B at 5 of 5 compare as the same;
        /// null or another subtype such as CopyFilesProgress gives false.
        /// </summary>
        public override bool IsSameProgress(Progress otherProgress)
        {
            if (otherProgress == null)
            {
                return false;
            }

            var otherRevertFilesProgress = otherProgress as RevertFilesProgress;
            return otherRevertFilesProgress != null;
        }
    }
}
