using QualaZo.Tools.Cuistot.Application.Enumerations;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces
{
    /// <summary>
    /// Opens the base key of a registry hive.
    /// </summary>
    public interface IRegistryHiveFactory
    {
        IRegistryKey Create(Hive hive);
    }
}
