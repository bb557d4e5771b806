/*
 * Progress notification for starting a named service within a time limit, with an optional success
 * flag; two notifications are the same step when they name the same service.
 */
using System;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts.Notifications
{
    [DataContract(Name = "StartServiceProgress", Namespace = "http://www.lantedor.com/Qualazo/2014/01")]
    [Serializable]
    public sealed class StartServiceProgress : Progress
    {
        [DataMember(Name = "ServiceName")]
        public string ServiceName
        {
            get;
            set;
        }

        [DataMember(Name = "Success")]
        public bool? Success
        {
            get;
            set;
        }

        [DataMember(Name = "Timeout")]
        public TimeSpan Timeout
        {
            get;
            set;
        }

        public override bool IsSameProgress(Progress otherProgress)
        {
            if (otherProgress == null)
            {
                return false;
            }

            var otherStartServiceProgress = otherProgress as StartServiceProgress;
            if (otherStartServiceProgress == null)
            {
                return false;
            }

            // Case-insensitive under the current culture: "SvcA" and "svca" match even if Success
            // or Timeout differ, and two null names also match because string.Equals treats two
            // nulls as equal.
            return string.Equals(ServiceName, otherStartServiceProgress.ServiceName, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
