namespace QualaZo.Tools.Cuistot.Application.Windows.Enumerations
{
    /// <summary>
    /// OS Bits enumeration.
    /// </summary>
    public enum OsBitsPlatform
    {
        /// <summary>
        /// 32-bits OS.
        /// </summary>
        X86,

        /// <summary>
        /// 64-bits OS.
        /// </summary>
        X64,
    }
}
