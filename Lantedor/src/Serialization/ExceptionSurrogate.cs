namespace Lantedor.Serialization
{
    using System;
    using Lantedor.Diagnostics;
    using Lantedor.Reflection;
    using System.Runtime.Serialization;

    [DataContract]
    public abstract class ExceptionSurrogate
    {
        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public Exception InnerException { get; set; }

        /// <summary>
        /// Leaves both members unset. Derived constructors that take a SerializationConstructor use
        /// it.
        /// </summary>
        protected ExceptionSurrogate()
        {
        }

        protected ExceptionSurrogate(Exception ex)
        {
            Message = ex.Message;
            InnerException = RemoteException.ToRemoteException(ex.InnerException);
        }
    }
}
