/*
 * Records the outcome of an update as a State and a Failure that the setters keep consistent.
 * Assigning any Failure other than None switches the state to Error. Assigning Success or UpToDate
 * resets the failure to None. Each static builder starts from the default object, then assigns the
 * state first and the failure second, so the last setter to run decides the final pair. Both
 * values are serialized as data contract members on the private fields, so a deserialized instance
 * gets them as stored, without the setter coupling.
 */
using System;
using System.Runtime.Serialization;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    /// <summary>
    /// An update result describes the result of an update.
    /// </summary>
    [DataContract(Name = "Result", Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared")]
    [Serializable]
    public sealed class Result
    {
        #region "Public stuff"

        /// <summary>
        /// Succeeded treats only UpToDate and Success as success; Undefined and Error count as
        /// failure.
        /// </summary>
        public enum State
        {
            Undefined,
            UpToDate,
            Success,
            Error
        }

        #endregion

        #region "Fields"

        [DataMember] private Failure m_failure;

        [DataMember] private State m_resultState;

        #endregion

        #region "Public instance properties"

        public Failure Failure
        {
            get { return m_failure; }
            set
            {
                m_failure = value;
                // Setting Failure back to None leaves the state unchanged, so an Error state stays
                // Error until ResultState is assigned.
                if (m_failure != Failure.None)
                {
                    m_resultState = State.Error;
                }
            }
        }

        public State ResultState
        {
            get { return m_resultState; }
            set
            {
                m_resultState = value;
                // Assigning Error or Undefined leaves the current failure in place.
                if (m_resultState == State.Success || m_resultState == State.UpToDate)
                {
                    m_failure = Failure.None;
                }
            }
        }

        public bool Succeeded
        {
            get { return ResultState != State.Error && ResultState != State.Undefined; }
        }

        #endregion

        #region "Creation"

        /// <summary>
        /// Failure is assigned after the state, so its setter has the last word: a Failure other
        /// than None turns the Undefined state into Error.
        /// </summary>
        public Result()
        {
            ResultState = State.Undefined;
            Failure = Failure.Unknown;
        }

        public static Result BuildAborted()
        {
            return new Result { ResultState = State.Error, Failure = Failure.Aborted };
        }

        public static Result BuildClientDidNotReconnect()
        {
            return new Result { ResultState = State.Error, Failure = Failure.ApplicationDidNotReconnect };
        }

        public static Result BuildDisconnectedFailure()
        {
            return new Result { ResultState = State.Error, Failure = Failure.Disconnected };
        }

        public static Result BuildMissingManifestFailure()
        {
            return new Result { ResultState = State.Error, Failure = Failure.ManifestUnavailable };
        }

        public static Result BuildReadFailure()
        {
            return new Result { ResultState = State.Error, Failure = Failure.FailedToReadFile };
        }

        /// <summary>
        /// The ResultState setter clears the failure, and the following None assignment leaves the
        /// state at Success.
        /// </summary>
        public static Result BuildSuccess()
        {
            return new Result { ResultState = State.Success, Failure = Failure.None };
        }

        public static Result BuildTimeoutFailure()
        {
            return new Result { ResultState = State.Error, Failure = Failure.Timeout };
        }

        public static Result BuildUnknownFailure()
        {
            return new Result { ResultState = State.Error, Failure = Failure.Unknown };
        }

        public static Result BuildUnsupportedUpdate()
        {
            return new Result { ResultState = State.Error, Failure = Failure.UnsupportedUpdate };
        }

        public static Result BuildUpdateIsOutdated()
        {
            return new Result { ResultState = State.Error, Failure = Failure.UpdateIsOutdated };
        }

        public static Result BuildUpToDate()
        {
            return new Result { ResultState = State.UpToDate, Failure = Failure.None };
        }

        #endregion
    }
}
