namespace Lantedor.VideoAnalytics.ImageProcessing.Interface
{
    /// <summary>
    /// Class groups all names related with Image Processing.
    /// </summary>
    public static class Names
    {
        /// <summary>
        /// Name of native Image Processing dll, which implements the image processing interface. 
        /// </summary>
        public const string Dll = "Lantedor.ImageProcessing.dll";
    }
}
