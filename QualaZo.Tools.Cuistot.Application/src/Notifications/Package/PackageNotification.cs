using QualaZo.Tools.Cuistot.Domain.Infrastructure;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Base notification for packages.
    /// </summary>
    public abstract class PackageNotification : BaseNotification
    {
    }
}
