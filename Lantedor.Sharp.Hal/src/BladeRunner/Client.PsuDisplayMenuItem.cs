/*
 * A PSU display menu entry: three level indices plus its text.
 */
namespace Lantedor.Sharp.Hal.BladeRunner
{
    public class PsuDisplayMenuItem
    {
        public uint MenuLevel1;
        public uint MenuLevel2;
        public uint MenuLevel3;
        public string MenuText;
    }
}
