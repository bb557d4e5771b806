/*
 * Abstract base for every progress notification: the KnownType list lets the data contract
 * serializer carry any of the six listed subtypes where a Progress is declared, and each subtype
 * supplies its own IsSameProgress rule.
 */
using System;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts.Notifications
{
    [KnownType(typeof(WaitForGreetingsProgress))]
    [DataContract(Name = "Progress", Namespace = "http://www.lantedor.com/Qualazo/2014/01")]
    [KnownType(typeof(CopyFilesProgress))]
    [KnownType(typeof(RevertFilesProgress))]
    [KnownType(typeof(NullProgress))]
    [KnownType(typeof(StartServiceProgress))]
    [KnownType(typeof(StopServiceProgress))]
    [Serializable]
    public abstract class Progress
    {
        protected Progress()
        {
            // Runs only when code constructs an instance; the data contract serializer does not
            // call constructors, so a received notification keeps the Id it was sent with.
            Id = Guid.NewGuid();
        }
        
        [DataMember(Name = "Id")]
        public Guid Id { get; set; }

        public abstract bool IsSameProgress(Progress otherProgress);
    }
}
