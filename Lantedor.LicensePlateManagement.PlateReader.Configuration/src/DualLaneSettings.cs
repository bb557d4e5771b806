/*
 * Describes how a frame is split into two named lanes by a separator given as positions in [0,1]
 * at the top and at the bottom of the frame, and whether that split is on. XmlSerializer uses the
 * parameterless constructor, and the copy constructor duplicates all five values. Equals and
 * GetHashCode both use all five values, so settings that compare equal also hash alike.
 */
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    [XmlRoot]
    public class DualLaneSettings
    {
        #region Properties

        /// <summary>
        /// Whether dual lane mode is enabled.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Separator position [0-1] in top part of frame.
        /// </summary>
        public double SeparatorTopPosition { get; set; } = 0.5;

        /// <summary>
        /// Separator position [0-1] in bottom part of frame.
        /// </summary>
        public double SeparatorBottomPosition { get; set; } = 0.5;

        /// <summary>
        /// Name of the left lane.
        /// </summary>
        public string LeftLaneName { get; set; } = "Lane A";

        /// <summary>
        /// Name of the right lane.
        /// </summary>
        public string RightLaneName { get; set; } = "Lane B";
        #endregion

        /// <summary>
        /// A constructor without any parameter.
        /// </summary>
        public DualLaneSettings()
        {
        }
      

        #region Public methods
        /// <summary>
        /// A copy constructor.
        /// </summary>
        /// <param name="settings"></param>
        public DualLaneSettings(DualLaneSettings settings)
        {
            // The source must not be null, because its values are read without a check.
            Enabled = settings.Enabled;
            SeparatorBottomPosition = settings.SeparatorBottomPosition;
            SeparatorTopPosition = settings.SeparatorTopPosition;
            LeftLaneName = settings.LeftLaneName;
            RightLaneName = settings.RightLaneName;
        }

        /// <summary>
        /// A simplistic (ala value type) compare function.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public bool Equals(DualLaneSettings settings)
        {
            // Null is never equal.
            if (settings == null)
            {
                return false;
            }

            // Positions are compared with exact double equality, so 0.5 and 0.5000001 count as
            // different.
            return Enabled == settings.Enabled
                && SeparatorBottomPosition == settings.SeparatorBottomPosition
                && SeparatorTopPosition == settings.SeparatorTopPosition
                && LeftLaneName == settings.LeftLaneName
                && RightLaneName == settings.RightLaneName;
        }

        public override bool Equals(object obj)
        {
            // Null or an object that is not a DualLaneSettings is unequal; otherwise the typed
            // overload decides.
            var settings = obj as DualLaneSettings;
            if (settings == null)
            {
                return false;
            }

            return Equals(settings);
        }

        public override int GetHashCode()
        {
            // ReSharper disable NonReadonlyMemberInGetHashCode
            unchecked
            {
                // unchecked lets the multiply by 397 wrap on overflow instead of throwing; a null
                // lane name contributes 0.
                var hashCode = SeparatorBottomPosition.GetHashCode();
                hashCode = (hashCode * 397) ^ SeparatorTopPosition.GetHashCode();
                hashCode = (hashCode * 397) ^ (LeftLaneName != null ? LeftLaneName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (RightLaneName != null ? RightLaneName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Enabled.GetHashCode();

                return hashCode;
            }
            // ReSharper restore NonReadonlyMemberInGetHashCode
        }
     
        #endregion
    }

}
