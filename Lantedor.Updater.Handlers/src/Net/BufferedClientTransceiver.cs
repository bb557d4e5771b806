/*
 * Wraps the shared client transceiver so that updater messages sent while disconnected, or whose
 * send throws, are kept in an offline message manager instead of being lost. On each connection
 * event the stored messages are copied under a lock, ClearOfflineStatus is called on the manager,
 * and every copy is passed back through Send, so a message that still cannot go out is stored
 * again.
 */
using System;
using System.Collections.Generic;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Net;

namespace Lantedor.Updater.Handlers.Net
{

  internal sealed class BufferedClientTransceiver : ClientTransceiver<IUpdaterMessage>
  {
    #region Private Fields

    private readonly OfflineMessageManager<IUpdaterMessage> m_offlineMessageManager;
    /// <summary>
    /// Makes the copy of stored messages and the ClearOfflineStatus call a single step with respect
    /// to other connection events.
    /// </summary>
    private readonly object m_offlineProcessingSyncRoot = new object();

    #endregion

    #region Constructors

    public BufferedClientTransceiver()
    {
      m_offlineMessageManager = new OfflineMessageManager<IUpdaterMessage>();
    }

    #endregion

    #region Public Methods

    protected override void Dispose(bool disposing)
    {
      // The manager is disposed only on an explicit dispose and only the first time, while
      // base.Dispose still runs in every case.
      if (!Disposed && disposing)
      {
        m_offlineMessageManager.Dispose();
      }

      base.Dispose(disposing);
    }

    protected override void OnConnected(object sender, EventArgs e)
    {
      ProcessOfflineMessages();
    }

    public override void Send(IUpdaterMessage message)
    {
      if (message == null)
      {
        return;
      }

      try
      {
        if (!IsConnected)
        {
          m_offlineMessageManager.Store(message);
          return;
        }

        base.Send(message);
      }
      catch (Exception e)
      {
        string msg = string.Format("Error while trying to send message {0}: {1}", message.GetType().Name, e.Message);
        Logger.Instance.WriteInfo(TraceSourceType.Updater, msg);

        m_offlineMessageManager.Store(message);
      }
    }

    #endregion

    #region Private Methods

    private void ProcessOfflineMessages()
    {
      IEnumerable<IUpdaterMessage> messages;

      lock (m_offlineProcessingSyncRoot)
      {
        messages = new List<IUpdaterMessage>(m_offlineMessageManager);
        m_offlineMessageManager.ClearOfflineStatus();
      }

      foreach (var message in messages)
      {
        Logger.Instance.WriteDebug(TraceSourceType.Updater, string.Format("Sending offline message: {0}", message.GetType().Name));
        Send(message);
      }
    }

    #endregion
  }
}
