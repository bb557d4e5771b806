using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Logger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.LicensePlateManagement.PlateReader.HardwareServices
{
    /// <summary>
    /// Input pin state history holder which will record a history of input pin states according
    /// to time. This is application specific because the feedback provided by input pins is in
    /// Corrigo board's time reference while image metadata is in the host's time reference
    /// (because this is when they arrive in the driver). When image metadata is created depends on
    /// input pin states which can have occurred before... or said differently... image metadata
    /// can be received BEFORE new input pins arrive.
    /// </summary>
    public class InputPinStateHistoryHolder : IInputPinStateHistoryHolder
    {
        /// <summary>
        /// Maximal time difference allowed when querying for the input pin states
        /// </summary>
        private static readonly TimeSpan MaxTimeDifference = TimeSpan.FromSeconds( 1 );
        /// <summary>
        /// Maximum number of elements to store
        /// </summary>
        private const int MaxQueueSize = 1000;

        /// <summary>
        /// The queue containing all history elements
        /// </summary>
        private readonly Queue<HistoryElement> m_historyElements = new Queue<HistoryElement>( MaxQueueSize );

        private readonly ILogClient m_logClient;
        private string[] m_inputPinNames;

        /// <summary>
        /// Element of history
        /// </summary>
        private struct HistoryElement
        {
            public HistoryElement( TimeSpan timeSpan, bool[] states )
            {
                TimeSpan = timeSpan;
                States = states;
            }

            public TimeSpan TimeSpan { get; }
            public bool[] States { get; }
        }

        public InputPinStateHistoryHolder( ILogClient logClient )
        {
            m_logClient = logClient;
        }

        /// <summary>
        /// Returns a dictionary of input pin states for a given <see cref="ImageStamp"/>. 
        /// If the history holder has no record with a corresponding input pin states dictionary,
        /// then null is returned.
        /// </summary>
        /// <param name="stamp">Timestamp to use to figure out the state of the input pins</param>
        /// <returns>Dictionary of input pin states</returns>
        public Dictionary<string, bool> GetStatesAtPreviousTime( ImageStamp stamp )
        {
            bool[] statesAtTime = null;
            var minTimeDifference = TimeSpan.MaxValue;

            lock ( m_historyElements )
            {
                // nothing to be found in empty queue
                if ( m_historyElements.Count == 0 )
                {
                    return null;
                }

                // The time of the packet is before all records in the history
                if ( stamp.TimeSpan < m_historyElements.First().TimeSpan )
                {
                    return null;
                }

                // Find the record with the closest time at or before the stamp
                foreach ( var historyElement in m_historyElements )
                {
                    if ( historyElement.TimeSpan > stamp.TimeSpan )
                    {
                        continue;
                    }

                    var timeDifference = ( stamp.TimeSpan - historyElement.TimeSpan ).Duration();
                    if ( timeDifference < minTimeDifference )
                    {
                        statesAtTime = historyElement.States;
                        minTimeDifference = timeDifference;
                    }
                }
            }

            // If the time difference is too big, there's no data to use.
            if ( minTimeDifference > MaxTimeDifference )
            {
                return null;
            }

            if ( statesAtTime == null )
            {
                return null;
            }

            var names = m_inputPinNames ?? throw new InvalidOperationException( "The input pin names have not yet been set." );


            return names
                .Zip( statesAtTime, ( name, state ) => new KeyValuePair<string, bool>( name, state ) )
                .ToDictionary( kvp => kvp.Key, kvp => kvp.Value );
        }

        /// <summary>
        /// Remember the input pin states related to an <paramref name="stamp"/>.
        /// </summary>
        /// <param name="stamp">Input pin state timestamp</param>
        /// <param name="states">Input pin states</param>
        public void RememberPinStates( ImageStamp stamp, IReadOnlyList<bool> states )
        {
            lock ( m_historyElements )
            {
                while ( m_historyElements.Count >= MaxQueueSize )
                {
                    m_historyElements.Dequeue();
                }

                AssertTimeStampsAreIncreasing( stamp );

                m_historyElements.Enqueue( new HistoryElement( stamp.TimeSpan, states.ToArray() ) );
            }
        }

        public void SetInputPinNames( IReadOnlyList<string> inputPinNames )
        {
            m_inputPinNames = inputPinNames.ToArray();
        }

        private void AssertTimeStampsAreIncreasing( ImageStamp stamp )
        {
            if ( m_historyElements.Count == 0 )
            {
                return;
            }

            var lastElement = m_historyElements.Last();
            if ( stamp.TimeSpan <= lastElement.TimeSpan )
            {
                m_logClient.LogWarning( "Plate Reader", "InputPinStateHistory has received an image stamp that is not increasing in time.", null );
            }
        }
    }
}
