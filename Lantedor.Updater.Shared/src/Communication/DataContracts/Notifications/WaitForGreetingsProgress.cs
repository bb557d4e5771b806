/*
 * Progress notification for a greetings wait tied to an application name, with a time limit and an
 * optional success flag; steps are matched by application name alone.
 */
using System;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts.Notifications
{
    [DataContract(Name = "WaitForGreetingsProgress",  Namespace = "http://www.lantedor.com/Qualazo/2014/01")]
    [Serializable]
    public sealed class WaitForGreetingsProgress : Progress
    {
        [DataMember(Name = "ApplicationName")]
        public string ApplicationName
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

            var otherWaitForGreetingsProgress = otherProgress as WaitForGreetingsProgress;
            if (otherWaitForGreetingsProgress == null)
            {
                return false;
            }

            // Name comparison ignores case under the current culture, so "AppOne" matches "APPONE"
            // whatever Success or Timeout hold; a null name matches only another null name.
            return string.Equals(ApplicationName, otherWaitForGreetingsProgress.ApplicationName, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
