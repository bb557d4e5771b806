/*
 * Picks the manifest processor for an update scope from its application type and the type of the
 * host this handler runs on. Every processor gets the same host context, download manager and
 * update store. On a Patroller host, UpdaterService, PlateReaderServer, SharpFirmware and SharpOS
 * scopes get a LocalAndRemoteManifestProcessor, while the Patroller application is always
 * processed locally. Combinations with no case, and application types outside the switch, yield
 * null, so callers must handle a missing processor.
 */
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Handlers.Management.Manifests;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Handlers.Services
{

  internal sealed class ManifestProcessorFactory
  {
    #region Private Fields

    private readonly HostHandlerContext m_hostHandlerContext;
    private readonly ProviderDownloadManager m_providerDownloadManager;
    private readonly UpdateStore m_updateStore;

    #endregion

    #region Constructors

    public ManifestProcessorFactory(HostHandlerContext hostHandlerContext, ProviderDownloadManager providerDownloadManager, UpdateStore updateStore)
    {
      m_hostHandlerContext = hostHandlerContext;
      m_providerDownloadManager = providerDownloadManager;
      m_updateStore = updateStore;
    }

    #endregion

    #region Public Methods

    public IManifestProcessor GetUpdateScopeProcessor(UpdateScope updateScope)
    {
      // Stays null for application types the switch does not list.
      IManifestProcessor output = null;

      switch (updateScope.ApplicationType)
      {
        case ApplicationType.UpdaterService:
          output = BuildUpdaterServiceManifestProcessor();
          break;
        case ApplicationType.PlateReaderServer:
          output = BuildPlateReaderManifestProcessor();
          break;
        case ApplicationType.Patroller:
          // The Patroller application is processed locally whatever the host type.
          output = new LocalManifestProcessor(m_hostHandlerContext, m_providerDownloadManager, m_updateStore);
          break;
        case ApplicationType.SharpFirmware:
          output = BuildSharpFirmwareManifestProcessor();
          break;
        case ApplicationType.SharpOS:
          output = BuildSharpOSManifestProcessor();
          break;
      }

      return output;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// A MobileSharp host has no case here, so a PlateReaderServer scope on it returns null.
    /// </summary>
    private IManifestProcessor BuildPlateReaderManifestProcessor()
    {
      switch (m_hostHandlerContext.Host.Type)
      {
        case HostType.Patroller:
          return new LocalAndRemoteManifestProcessor(m_hostHandlerContext, m_providerDownloadManager, m_updateStore);
        case HostType.FixedSharp:
          return new LocalManifestProcessor(m_hostHandlerContext, m_providerDownloadManager, m_updateStore);
        default:
          return null;
      }
    }

    private IManifestProcessor BuildSharpFirmwareManifestProcessor()
    {
      switch (m_hostHandlerContext.Host.Type)
      {
        // Both Sharp host types process their firmware locally; only a Patroller host uses
        // LocalAndRemoteManifestProcessor.
        case HostType.FixedSharp:
        case HostType.MobileSharp:
          return new LocalManifestProcessor(m_hostHandlerContext, m_providerDownloadManager, m_updateStore);
        case HostType.Patroller:
          return new LocalAndRemoteManifestProcessor(m_hostHandlerContext, m_providerDownloadManager, m_updateStore);
        default:
          return null;
      }
    }

    /// <summary>
    /// Same mapping as the plate reader: MobileSharp and any other host type fall through to null.
    /// </summary>
    private IManifestProcessor BuildSharpOSManifestProcessor()
    {
      switch (m_hostHandlerContext.Host.Type)
      {
        case HostType.Patroller:
          return new LocalAndRemoteManifestProcessor(m_hostHandlerContext, m_providerDownloadManager, m_updateStore);
        case HostType.FixedSharp:
          return new LocalManifestProcessor(m_hostHandlerContext, m_providerDownloadManager, m_updateStore);
        default:
          return null;
      }
    }

    /// <summary>
    /// The only builder with a default processor, so an UpdaterService scope always gets a non-null
    /// result.
    /// </summary>
    private IManifestProcessor BuildUpdaterServiceManifestProcessor()
    {
      switch (m_hostHandlerContext.Host.Type)
      {
        case HostType.Patroller:
          return new LocalAndRemoteManifestProcessor(m_hostHandlerContext, m_providerDownloadManager, m_updateStore);
        default:
          return new LocalManifestProcessor(m_hostHandlerContext, m_providerDownloadManager, m_updateStore);
      }
    }

    #endregion
  }
}
