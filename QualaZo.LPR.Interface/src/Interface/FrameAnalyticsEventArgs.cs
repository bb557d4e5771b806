/*
 * Carriers for asynchronous analytics results: a generic wrapper that pairs a value with the
 * caller's async state, a typed variant of it, and event arguments for a processed frame and for a
 * vehicle. Frame arguments compare only by their LPR arguments and their result. PlateInfo plays
 * no part in Equals or GetHashCode.
 */
using System;
using System.Collections.Generic;

namespace QualaZo.LPR.Interface
{
    public class ResultWithAsyncState<T>
    {
        public ResultWithAsyncState(
            T value,
            object asyncState
        )
        {
            Value = value;
            AsyncState = asyncState;
        }

        public T Value { get; }

        public object AsyncState { get; }
    }


    public class ResultWithAsyncState<T, TState> : ResultWithAsyncState<T> where TState : class
    {
        public ResultWithAsyncState(
            T value,
            TState asyncState
        ) : base(value, asyncState)
        {
        }

        /// <summary>
        /// The constructor accepts only a TState, so this returns the state that was passed in, or
        /// null if null was passed.
        /// </summary>
        public TState State => AsyncState as TState;
    }


    public class FrameAnalyticsEventArgs
    {
        /// <summary>
        /// To transfer the parameters received in the BeginXXXXX. 
        /// </summary>
        public LprArguments Arguments { get; set; }

        /// <summary>
        /// The result obtain by EndXXXXX.
        /// </summary>
        public ILprResult AsyncResult { get; set; }

        public PlateInfo PlateInfo { get; set; }



        #region Equals and HashCode implementation

        public override bool Equals(object obj)
        {
            FrameAnalyticsEventArgs args = obj as FrameAnalyticsEventArgs;
            // Defers to the default comparers of LprArguments and ILprResult, so two instances are
            // equal only if both members are equal under those types.
            return args != null && EqualityComparer<LprArguments>.Default.Equals(Arguments, args.Arguments) && EqualityComparer<ILprResult>.Default.Equals(AsyncResult, args.AsyncResult);
        }

        public override int GetHashCode()
        {
            // Seeds the hash and multiplies before each add, so swapping the two members' values
            // changes the hash.
            int hashCode = 1187472953;
            hashCode = hashCode * -1521134295 + EqualityComparer<LprArguments>.Default.GetHashCode(Arguments);
            hashCode = hashCode * -1521134295 + EqualityComparer<ILprResult>.Default.GetHashCode(AsyncResult);
            return hashCode;
        }

        #endregion
    }

    /// <summary>
    /// To transfer information about a vehicle for category: EndFrameAnalytics & EndAcquisitionAnalytics
    /// </summary>


    public class VehicleAnalyticsEventArgs
    {
#pragma warning disable 108

        public Dictionary<string, CustomField> CustomFields { get; set; }
#pragma warning restore 108

        public PlateInfo BestPlateInfo { get; set; }

        public object AsyncState { get; set; }
    }
}
