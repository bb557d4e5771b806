namespace Lantedor.VideoAnalytics.ImageProcessing.Interface
{
    using System;
    using System.Reflection;
    using QualaZo.Common.Utilities.Assemblies;

    /// <summary>
    /// Produces the image processing factory from the native image processing assembly.
    /// </summary>
    public static class ImageProcessingFactory
    {
        /// <summary>
        /// Create an image processing factory, using the native implementation
        /// </summary>
        public static IImageProcessingFactory Create()
        {
            var dllPath = AssemblyUtil.GetAssemblyPath(Names.Dll);
            var assembly = Assembly.LoadFrom(dllPath);
            const string factoryClass = "Lantedor.VideoAnalytics.ImageProcessing.Utilities.ImageProcessingFactory";
            var imageProcessingFactory = assembly.GetType(factoryClass, true);
            return (IImageProcessingFactory) Activator.CreateInstance(imageProcessingFactory);
        }
    }
}
