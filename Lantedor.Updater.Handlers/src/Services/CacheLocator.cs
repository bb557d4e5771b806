/*
 * Base for cache locators that resolve folders under a data path: each fixed folder property is
 * Path.Combine(Path.Combine(DataPath, "Cache"), name), where name comes from StoreFolderNames for
 * one application type. Resolving a particular application or version is left to derived classes
 * through the two GetPath overloads.
 */
using System.IO;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Environment;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Handlers.Services
{
  internal abstract class CacheLocator : ICacheLocator
  {
    #region Fields

    private readonly string m_dataPath;

    #endregion

    #region Properties

    public string DataPath
    {
      get { return m_dataPath; }
    }

    /// <summary>
    /// Recomputed on every read; no path is cached.
    /// </summary>
    public string PatrollerFolder
    {
      get
      {
        string cache = Path.Combine(m_dataPath, "Cache");
        return Path.Combine(cache, StoreFolderNames.GetApplicationFolder(ApplicationType.Patroller));
      }
    }

    public string SharpFirmwareFolder
    {
      get
      {
        string cache = Path.Combine(m_dataPath, "Cache");
        return Path.Combine(cache, StoreFolderNames.GetApplicationFolder(ApplicationType.SharpFirmware));
      }
    }

    /// <summary>
    /// Uses the folder name of the PlateReaderServer application type.
    /// </summary>
    public string SharpFolder
    {
      get
      {
        string cache = Path.Combine(m_dataPath, "Cache");
        return Path.Combine(cache, StoreFolderNames.GetApplicationFolder(ApplicationType.PlateReaderServer));
      }
    }

    public string SharpOSFolder
    {
      get
      {
        string cache = Path.Combine(m_dataPath, "Cache");
        return Path.Combine(cache, StoreFolderNames.GetApplicationFolder(ApplicationType.SharpOS));
      }
    }

    public string UpdaterServiceFolder
    {
      get
      {
        string cache = Path.Combine(m_dataPath, "Cache");
        return Path.Combine(cache, StoreFolderNames.GetApplicationFolder(ApplicationType.UpdaterService));
      }
    }

    protected bool Disposed { get; private set; }

    #endregion

    #region Constructors

    /// <summary>
    /// The data path is stored as given with no check, so a null value only surfaces when a folder
    /// property calls Path.Combine.
    /// </summary>
    protected CacheLocator(string dataPath)
    {
      m_dataPath = dataPath;
    }

    #endregion

    #region Public Methods

    public void Dispose()
    {
      Dispose(true);
    }

    public abstract string GetPath(Application application);

    public abstract string GetPath(ApplicationType applicationType, string version);

    /// <summary>
    /// Only records disposal once; derived classes override this to release their own resources and
    /// can check Disposed to avoid doing it twice.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (Disposed)
      {
        return;
      }

      Disposed = true;
    }

    #endregion
  }
}
