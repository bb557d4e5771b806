using System;
using System.Reflection;
using QualaZo.Common.Utilities.Assemblies;

namespace QualaZo.LPR.Interface
{
    /// <summary>
    /// This factory enables run-time (i.e. late) binding via interfaces (instead of classes) to LPR engine objects
    /// deployed in separate binary files, making their creation and binding transparent to the client.
    /// </summary>
    public static class LprFactory
    {
        public static ILprFactory CreateLprFactory()
        {
            Assembly hAssembly = Assembly.LoadFrom(AssemblyUtil.GetAssemblyPath("QualaZo.LPR.dll"));
            return (ILprFactory)Activator.CreateInstance(hAssembly.GetType("QualaZo.LPR.Interop.LprFactory", true));
        }

        public static IVehicleDetectorFactory CreateVehicleDetectorFactory()
        {
            Assembly hAssembly = Assembly.LoadFrom(AssemblyUtil.GetAssemblyPath("QualaZo.LPR.VehicleDetection.dll"));
            return (IVehicleDetectorFactory)Activator.CreateInstance(hAssembly.GetType("QualaZo.LPR.VehicleDetection.VehicleDetectorFactory", true));
        }
    }
}
