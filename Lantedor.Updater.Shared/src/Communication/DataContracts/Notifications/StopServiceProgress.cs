/*
 * Progress notification for stopping a named service within a time limit, with an optional success
 * flag; steps are matched by service name, not by outcome or timeout.
 */
using System;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts.Notifications
{
    [DataContract(Name = "StopServiceProgress", Namespace = "http://www.lantedor.com/Qualazo/2014/01")]
    [Serializable]
    public sealed class StopServiceProgress : Progress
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

            var otherStopServiceProgress = otherProgress as StopServiceProgress;
            if (otherStopServiceProgress == null)
            {
                return false;
            }

            // A StartServiceProgress for the same name already returned false at the type check
            // above; here names compare ignoring case, so "SvcA" matches "svca", and null matches
            // only null.
            return string.Equals(ServiceName, otherStopServiceProgress.ServiceName, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
