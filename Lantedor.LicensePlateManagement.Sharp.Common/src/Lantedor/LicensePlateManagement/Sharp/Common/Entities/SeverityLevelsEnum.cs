/*
 * Bit flags; All is 63, which is 1+2+4+8+16+32, so every level is set.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    [Flags]
    public enum SeverityLevelsEnum
    {
        None = 0,

        Information = 1,
        Warning = 2,
        Error = 4,
        Performance = 8,
        Debug = 16,
        Reset = 32,
        All = 63,
    }
}
