/*
 * Named uint values 1 and 0 for writing an enable or disable flag.
 */
namespace EvoInterfaceControl
{
    internal static class Constants
    {
        public const uint ENABLE = 1;
        public const uint DISABLE = 0;
    }
}
