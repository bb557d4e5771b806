namespace QualaZo.Common.Objects.PlateReader.Interface
{
    /// <summary>
    /// The video standard of a camera (30 frames per second for NTSC, 25 for PAL).
    /// </summary>
    public enum VideoFormat
    {
        NTSC,
        PAL
    }
}
