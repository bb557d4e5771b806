#region

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

#endregion

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    /// <summary>
    /// Used to pass results to the result listener.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared", Name = "ResultsEventArgs")]
    [Serializable]
    public sealed class ResultsEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// The target contexts processed.
        /// </summary>
        [DataMember]
        public IEnumerable<TargetContext> TargetContexts { get; private set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ResultsEventArgs" /> class.
        /// </summary>
        /// <param name="targets">The targets processed.</param>
        public ResultsEventArgs(IEnumerable<TargetContext> targets)
        {
            TargetContexts = targets;
        }

        #endregion
    }
}
