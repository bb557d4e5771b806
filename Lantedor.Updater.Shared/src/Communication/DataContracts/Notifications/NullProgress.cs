/*
 * Progress subtype with no data beyond the inherited Id; IsSameProgress holds for any other
 * NullProgress, and LogHelper logs an Installing status only when its progress is of this type.
 */
using System;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts.Notifications
{
    [DataContract(Name = "NullProgress", Namespace = "http://www.lantedor.com/Qualazo/2014/01")]
    [Serializable]
    public sealed class NullProgress : Progress
    {
        public override bool IsSameProgress(Progress otherProgress)
        {
            if (otherProgress == null)
            {
                return false;
            }

            var nullProgress = otherProgress as NullProgress;
            return nullProgress != null;
        }
    }
}
