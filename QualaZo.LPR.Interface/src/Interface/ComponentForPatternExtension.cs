/*
 * Orders components by pattern info first (plate area, then stacked line), and breaks ties by
 * horizontal center, from left to right.
 */
namespace QualaZo.LPR.Interface
{
    public static class ComponentForPatternExtension
    {
        public static int CompareTo(this IComponentForPattern component1, IComponentForPattern component2)
        {
            int res = component1.PatternInfo.CompareTo(component2.PatternInfo);
            if (res != 0)
            {
                return res;
            }
            return component1.XMiddle.CompareTo(component2.XMiddle);
        }
    }
}
