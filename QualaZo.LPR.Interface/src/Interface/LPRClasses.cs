using System;
using System.Collections.Generic;
using System.Linq;
using QualaZo.Common.Utilities.Factory;

namespace QualaZo.LPR.Interface
{
    /// <summary>
    /// ExposureInfo
    /// </summary>
    public class ExposureInfo
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is over exposed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is over exposed; otherwise, <c>false</c>.
        /// </value>
        public bool IsOverExposed { get; internal set; }

        /// <summary>
        /// Gets or sets the image exposure quality.
        /// </summary>
        /// <value>
        /// The image exposure quality.
        /// </value>
        public float ImageExposureQuality { get; internal set; }

        /// <summary>
        /// Gets or sets the plate exposure quality.
        /// </summary>
        /// <value>
        /// The plate exposure quality.
        /// </value>
        public float PlateExposureQuality
        {
            get => PlateExposureQualities?.Sum() / PlateExposureQualities?.Length ?? 0f; 
            internal set
            {
                if (PlateExposureQualities == null)
                {
                    PlateExposureQualities = new float[1];
                }
                PlateExposureQualities[0] = value;
            }
        }

        /// <summary>
        /// Gets or sets the logo exposure quality.
        /// </summary>
        /// <value>
        /// The logo exposure quality.
        /// </value>
        public float LogoExposureQuality
        {
            get => LogoExposureQualities?.Sum() / LogoExposureQualities?.Length ?? 0f;
            internal set
            {
                if (LogoExposureQualities == null)
                {
                    LogoExposureQualities = new float[1];
                }
                LogoExposureQualities[0] = value;
            }
        }


        public float[] LogoExposureQualities { get; internal set; }

        public float[] PlateExposureQualities { get; internal set; }

        /// <summary>
        /// Gets or sets the average grey.
        /// </summary>
        /// <value>
        /// The average grey.
        /// </value>
        public float AverageGrey { get; internal set; }

        /// <summary>
        /// Gets or sets the bottom1 percent grey.
        /// </summary>
        /// <value>
        /// The bottom1 percent grey.
        /// </value>
        public int Bottom1PercentGrey { get; internal set; }

        /// <summary>
        /// Gets or sets the top1 percent grey.
        /// </summary>
        /// <value>
        /// The top1 percent grey.
        /// </value>
        public int Top1PercentGrey { get; internal set; }

        /// <summary>
        /// Gets or sets the index of the requested exposure.
        /// </summary>
        /// <value>
        /// The index of the requested exposure. -1 means none was requested.
        /// </value>
        public int RequestedExposureIndex { get; internal set; }

        public ExposureInfo Clone()
        {
            var clone = (ExposureInfo)MemberwiseClone();
            clone.PlateExposureQualities = (float[])PlateExposureQualities?.Clone();
            clone.LogoExposureQualities = (float[])LogoExposureQualities?.Clone();
            
            return clone;
        }
    }

    /// <summary>
    /// ImageInfo
    /// </summary>
    public class ImageInfo
    {
        private readonly Dictionary<int, PlateFailureInfo> m_failureInfos = new Dictionary<int, PlateFailureInfo>();
        private readonly List<PlateInfo> m_plateInfos = new List<PlateInfo>();

        public IReadOnlyList<PlateInfo> PlateInfos { get { return m_plateInfos; } }

        public int PlateCount { get { return m_plateInfos.Count; } }

        public void Clear()
        {
            m_plateInfos.Clear();
            m_failureInfos.Clear();
            m_failureInfos.Add(0, new PlateFailureInfo());
        }

        public int FindPlateIndex(Predicate<PlateInfo> predicate)
        {
            int index = -1;
            if (predicate != null)
            {
                index = m_plateInfos.FindIndex(predicate);
            }
            return index;
        }

        public int AddOrReplacePlate(PlateInfo info, Predicate<PlateInfo> predicate = null)
        {
            int index = FindPlateIndex(predicate);
            if (index >= 0)
            {
                if (info != null)
                {
                    m_plateInfos[index] = info;
                }
                else
                {
                    m_plateInfos.RemoveAt(index);
                    index = -1;
                }
            }
            else if (info != null)
            {
                m_plateInfos.Add(info);
                index = m_plateInfos.Count - 1;
            }
            return index;
        }

        // First plate
        public PlateInfo PlateInfo
        {
            get
            {
                return PlateInfos.Count > 0 ? PlateInfos[0] : null;
            }
            set
            {
                if (m_plateInfos.Count > 0)
                {
                    if (value != null)
                    {
                        m_plateInfos[0] = value;
                    }
                    else
                    {
                        m_plateInfos.RemoveAt(0);
                    }
                }
                else if (value != null)
                {
                    m_plateInfos.Add(value);
                }
            }
        }

        public PlateFailureInfo GetFailureInfo(int index)
        {
            if (!m_failureInfos.TryGetValue(index, out var failureInfo))
            {
                failureInfo = new PlateFailureInfo();
                m_failureInfos.Add(index, failureInfo);
            }
            return failureInfo;
        }

        public IReadOnlyDictionary<int, PlateFailureInfo> FailureInfos => m_failureInfos;

        // Failure information for first plate (0)
        public PlateFailureInfo FailureInfo
        {
            get
            {
                return GetFailureInfo(0);
            }
        }

        public string FailureReason
        {
            get { return FailureInfo.FailureReason; }
            set { FailureInfo.FailureReason = value; }
        }

        // Effective full LPR analysis duration
        public TimeSpan ProcessingTime { get; set; }


        /// <summary>
        /// Gets the Exposure Quality Factor of the image.
        /// </summary>
        public ExposureInfo ExposureInfo { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageInfo"/> class.
        /// </summary>
        /// <param name="plateInfo">The plate information.</param>
        public ImageInfo(PlateInfo plateInfo)
        {
            this.PlateInfo = plateInfo;
            ExposureInfo = new ExposureInfo
            {
                RequestedExposureIndex = -1,
            };
        }

        /// <summary>
        /// Copies the specified image information.
        /// </summary>
        /// <param name="imageInfo">The image information.</param>
        public void Copy(ImageInfo imageInfo)
        {
            m_plateInfos.Clear();
            foreach (var plateInfo in imageInfo.PlateInfos)
            {
                m_plateInfos.Add(plateInfo?.Clone());
            }

            m_failureInfos.Clear();
            foreach (var item in imageInfo.m_failureInfos)
            {
                m_failureInfos.Add(item.Key, item.Value.Clone());
            }

            ExposureInfo = imageInfo.ExposureInfo.Clone();
            ProcessingTime = imageInfo.ProcessingTime;
        }
    }
}
