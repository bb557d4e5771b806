using System;

namespace QualaZo.Common.Settings
{
    /// <summary>
    /// This attribute applies to methods that are used to initialize <see cref="Settings"/> for an <see cref="System.Reflection.Assembly"/>.
    /// Typical usages is for an assembly to initialize all the <see cref="Settings"/> that are tied to <see cref="System.Diagnostics.Trace"/> objects.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AssemblySettingsInitializerAttribute : Attribute
    {
    }
}
