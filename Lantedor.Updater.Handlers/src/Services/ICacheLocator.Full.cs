using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
namespace Lantedor.Updater.Handlers.Services
{
    public interface ICacheLocator
    {
        string UpdaterServiceFolder { get; }
        string PatrollerFolder { get; }
        string SharpFirmwareFolder { get; }
        string SharpFolder { get; }
        string SharpOSFolder { get; }
        string DataPath { get; }
        string GetPath(Application application);
        string GetPath(ApplicationType applicationType, string version);
    }
}
