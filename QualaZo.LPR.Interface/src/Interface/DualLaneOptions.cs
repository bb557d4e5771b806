/*
 * Settings for splitting the view into two lanes: separator positions at the top and bottom, plus
 * a name for each lane. By default both positions are 0.5 and the names are Lane A and Lane B. The
 * copy constructor and the equality methods cover all four members. The hash uses the same
 * members, so equal instances hash alike.
 */
namespace QualaZo.LPR.Interface
{
    public class DualLaneOptions
    {
        public double SeparatorTopPosition { get; set; } = 0.5;

        public double SeparatorBottomPosition { get; set; } = 0.5;

        public string LeftLaneName { get; set; } = "Lane A";

        public string RightLaneName { get; set; } = "Lane B";

        public DualLaneOptions() { }

        public DualLaneOptions(DualLaneOptions settings)
        {
            SeparatorBottomPosition = settings.SeparatorBottomPosition;
            SeparatorTopPosition = settings.SeparatorTopPosition;
            LeftLaneName = settings.LeftLaneName;
            RightLaneName = settings.RightLaneName;
        }

        public bool Equals(DualLaneOptions settings)
        {
            if (settings == null)
            {
                return false;
            }

            // Compares the doubles exactly, so a computed 0.4999999 does not equal 0.5. The names
            // use ordinal string equality, and two null names count as equal.
            return SeparatorBottomPosition == settings.SeparatorBottomPosition
                && SeparatorTopPosition == settings.SeparatorTopPosition
                && LeftLaneName == settings.LeftLaneName
                && RightLaneName == settings.RightLaneName;
        }

        public override bool Equals(object obj)
        {
            var settings = obj as DualLaneOptions;

            if (settings == null)
            {
                return false;
            }

            return Equals(settings);
        }
        
        public override int GetHashCode()
        {
            // Unchecked, so the multiply-and-xor steps wrap on overflow and do not throw in
            // checked builds.
            unchecked
            {
                int hashCode = SeparatorBottomPosition.GetHashCode();
                hashCode = (hashCode * 397) ^ SeparatorTopPosition.GetHashCode();
                hashCode = (hashCode * 397) ^ (LeftLaneName != null ? LeftLaneName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (RightLaneName != null ? RightLaneName.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
