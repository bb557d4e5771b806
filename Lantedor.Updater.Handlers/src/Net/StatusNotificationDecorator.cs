/*
 * Decorator that forwards connection, endpoint and message-event members to a transceiver set
 * through SetWrappedTransceiver, and adds one event of its own. Outgoing
 * ProviderStatusNotification messages are reported through StatusNotificationReceived before any
 * forwarding, and messages of any kind are passed on only while the wrapped transceiver is
 * connected. The event accessors, Connect, ConnectAsync, Disconnect and Send throw
 * InvalidOperationException until a transceiver has been wrapped.
 */
using System;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Shared.Net;

namespace Lantedor.Updater.Handlers.Net
{
  public sealed class StatusNotificationDecorator<TMessage> :
    IClientTransceiverDecorator<TMessage>
    where TMessage : class, IUpdaterMessage
  {
    #region Private Fields

    private IClientTransceiver<TMessage> m_internalTransceiver;

    #endregion

    #region Properties

    public System.Net.IPEndPoint IpEndPoint
    {
      get { return m_internalTransceiver.IpEndPoint; }
      set { m_internalTransceiver.IpEndPoint = value; }
    }

    public bool IsConnected
    {
      get { return m_internalTransceiver.IsConnected; }
    }

    #endregion

    #region Events

    /// <summary>
    /// Handlers are attached to the wrapped transceiver itself, so handlers added before a later
    /// SetWrappedTransceiver call stay on the earlier transceiver.
    /// </summary>
    public event EventHandler<EventArgs> Connected
    {
      add
      {
        ValidateInternalTransceiver();
        m_internalTransceiver.Connected += value;
      }
      remove
      {
        ValidateInternalTransceiver();
        m_internalTransceiver.Connected -= value;
      }
    }

    public event EventHandler<EventArgs> Disconnected
    {
      add
      {
        ValidateInternalTransceiver();
        m_internalTransceiver.Disconnected += value;
      }
      remove
      {
        ValidateInternalTransceiver();
        m_internalTransceiver.Disconnected -= value;
      }
    }

    public event EventHandler<MessagesReceivedEventArgs> MessagesReceived
    {
      add
      {
        ValidateInternalTransceiver();
        m_internalTransceiver.MessagesReceived += value;
      }
      remove
      {
        ValidateInternalTransceiver();
        m_internalTransceiver.MessagesReceived -= value;
      }
    }

    /// <summary>
    /// Held by the decorator rather than the wrapped transceiver, so its handlers survive
    /// rewrapping; it is raised only from Send.
    /// </summary>
    public event EventHandler<StatusNotificationReceivedEventArgs> StatusNotificationReceived;

    #endregion

    #region Public Methods

    public void Dispose()
    {
      m_internalTransceiver.Dispose();
    }

    public void Connect()
    {
      ValidateInternalTransceiver();
      m_internalTransceiver.Connect();
    }

    public void ConnectAsync()
    {
      ValidateInternalTransceiver();
      m_internalTransceiver.ConnectAsync();
    }

    public void Disconnect()
    {
      ValidateInternalTransceiver();
      m_internalTransceiver.Disconnect();
    }

    public void Send(TMessage message)
    {
      ValidateInternalTransceiver();

      // The notification is raised even when disconnected, so listeners see the status although
      // the message itself is not sent.
      if (message is ProviderStatusNotification)
      {
        RaiseStatusNotificationReceived(message as ProviderStatusNotification);
      }

      // When disconnected the message is dropped here, not stored or queued.
      if (m_internalTransceiver.IsConnected)
      {
        m_internalTransceiver.Send(message);
      }
    }

    public void SetWrappedTransceiver(IClientTransceiver<TMessage> clientTransceiver)
    {
      if (clientTransceiver == null)
      {
        // Rejecting null means ValidateInternalTransceiver can only fail before the first
        // successful call.
        throw new ArgumentNullException("clientTransceiver", @"The wrapped proxy has not been specified.");
      }

      m_internalTransceiver = clientTransceiver;
    }

    #endregion

    #region Private Methods

    private void RaiseStatusNotificationReceived(ProviderStatusNotification notification)
    {
      if (StatusNotificationReceived != null)
      {
        StatusNotificationReceived(this, new StatusNotificationReceivedEventArgs(notification));
      }
    }

    private void ValidateInternalTransceiver()
    {
      if (m_internalTransceiver == null)
      {
        throw new InvalidOperationException("The internal transceiver has not been set.");
      }
    }

    #endregion
  }
}
