/*
 * Gives the updater the cache folder of an application, from which hotfix files are moved in and
 * to which rollback returns them.
 */
using Lantedor.Updater.Handlers.Diagnostics;
using Lantedor.Updater.Shared;

namespace Lantedor.Updater.Handlers.Services
{
  /// <summary>
  /// Locates the cache folder of an application
  /// </summary>
  public interface ICacheLocator
  {

    string GetPath(Shared.Communication.DataContracts.Application application);
  }
}
