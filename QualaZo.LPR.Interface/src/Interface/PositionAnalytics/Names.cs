/*
 * Holds the position analytics library file name as a compile-time constant.
 */
namespace QualaZo.LPR.Interface.PositionAnalytics
{
    public static class Names
    {
        public const string Dll = "QualaZo.LPR.ReadStrategy.dll";
    }
}
