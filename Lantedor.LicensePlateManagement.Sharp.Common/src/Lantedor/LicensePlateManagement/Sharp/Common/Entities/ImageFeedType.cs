/*
 * Flags: AllReads, 0x03, equals LiveImages | BestReads, so HasFlag of either one is true for
 * AllReads.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    /// <summary>
    /// Type of images the web UI requests.
    /// </summary>
    [Flags]
    public enum ImageFeedType
    {
        None = 0x00,
        LiveImages = 0x01,
        BestReads =  0x02,
        AllReads = 0x03,
        Thumbnail = 0x04
    }
}
