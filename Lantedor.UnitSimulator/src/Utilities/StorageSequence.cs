using System;
using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Utilities
{
    /// <summary>
    /// Simple class that holds basic information used for archiving bank state.
    /// </summary>
    public class StorageSequence : IComparable<StorageSequence>
    {
        private DateTime m_StartTime;
        private DateTime m_EndTime;

        /// <summary>
        /// Constructor.
        /// </summary>
        public StorageSequence() : this(0, "0", 0)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public StorageSequence(int videoInputNum, string sequenceId, uint storageId)
        {
            VideoInputNum = videoInputNum;
            StorageId = storageId;
            SequenceId = sequenceId;
        }

        /// <summary>
        /// Creates a new StorageSequence.
        /// </summary>
        /// <param name="videoInputId">The video input number.</param>
        /// <param name="sequenceId">The sequence number.</param>
        /// <param name="storageId">The storage ID.</param>
        /// <returns>The created StorageSequence</returns>
        public static StorageSequence Create(int videoInputId, int sequenceId, uint storageId = 1)
        {
            return new StorageSequence(videoInputId, $"{videoInputId}_{sequenceId}", storageId)
            {
                StartTime = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Gets or sets the sequence id
        /// </summary>
        public string SequenceId { get; private set; }

        /// <summary>
        /// Gets or sets the start of the time range.
        /// </summary>
        /// <exception cref="Exception">Throws an exception if start time is later than end time.</exception>
        public DateTime StartTime
        {
            get
            {
                return m_StartTime;
            }
            set
            {
                if (HasEnded && value > EndTime)
                {
                    throw new Exception("Sequence " + SequenceId + ": StartTime cannot be lower than EndTime");
                }

                m_StartTime = value.NullifyMs();
            }
        }

        /// <summary>
        /// Gets the video input number
        /// </summary>
        public int VideoInputNum { get; private set; }

        /// <summary>
        /// Gets the storage ID
        /// </summary>
        public uint StorageId { get; private set; }

        /// <summary>
        /// Gets or sets the end of the time range.
        /// </summary>
        public DateTime EndTime
        {
            get
            {
                if (!HasEnded)
                {
                    return DateTime.UtcNow.NullifyMs();
                }

                return m_EndTime;
            }
            set
            {
                if (!HasEnded)
                {
                    m_EndTime = value.NullifyMs();
                    HasEnded = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the type of RTSP Method
        /// </summary>
        public string RtspMethod { get; set; }

        /// <summary>
        /// Gets or sets the RTSP parameters
        /// </summary>
        public string RtspParams { get; set; }

        /// <summary>
        /// Gets if the sequence has ended or not
        /// </summary>
        public bool HasEnded { get; private set; }

        /// <summary>
        /// Compares a StorageSequence to another based on start time
        /// </summary>
        public int CompareTo(StorageSequence other)
        {
            return StartTime.CompareTo(other.StartTime);
        }
    }
}
