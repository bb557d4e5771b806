/*
 * Runs one update request against a remote updater service behind a Begin/End pair. BeginSend
 * creates its own AsyncResult, starts the service's BeginUpdateRequest with
 * EndUpdateRequestCallback and returns that AsyncResult; the callback turns the finished
 * transaction into the shared Result and completes the AsyncResult, which releases EndSend's wait.
 * One request state is kept per instance, so a second BeginSend replaces the first one's state.
 */
using System;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Handlers.Management.Transactions;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Threading;

namespace Lantedor.Updater.Handlers.Updaters
{

  internal sealed class RemoteUpdate : IDisposable
  {
    #region Private Fields

    private readonly RemoteUpdaterService m_remoteUpdaterService;
    /// <summary>
    /// Filled by the callback and handed back from EndSend; the same object is returned on every
    /// call.
    /// </summary>
    private readonly Result m_result;
    private readonly object m_requestSyncRoot = new object();

    private bool m_disposed;
    private UpdateRequestAsyncState m_updateRequestAsyncState;

    #endregion

    #region Constructors

    public RemoteUpdate(RemoteUpdaterService remoteUpdaterService)
    {
      m_remoteUpdaterService = remoteUpdaterService;
      m_result = new Result();
    }

    #endregion

    #region Public Methods

    public void Dispose()
    {
      Dispose(true);
    }

    public IAsyncResult BeginSend(TargetContext context, AsyncCallback asyncCallback, object state)
    {
      var asyncResult = new AsyncResult(asyncCallback, state);
      m_updateRequestAsyncState = new UpdateRequestAsyncState
      {
        BeginSendAsyncResult = asyncResult
      };
      m_updateRequestAsyncState.BeginUpdateRequestAsyncResult = m_remoteUpdaterService.BeginUpdateRequest(context, EndUpdateRequestCallback, null);

      return asyncResult;
    }

    public Result EndSend(IAsyncResult asyncResult)
    {
      // Blocks until the callback completes the AsyncResult created by BeginSend.
      m_updateRequestAsyncState.BeginSendAsyncResult.AsyncWaitHandle.WaitOne();
      return m_result;
    }

    #endregion

    #region Private Methods

    private void Dispose(bool disposing)
    {
      if (m_disposed)
      {
        return;
      }

      m_disposed = true;

      if (!disposing)
      {
        return;
      }

      // Nothing to release when BeginSend was never called.
      if (m_updateRequestAsyncState == null)
      {
        return;
      }

      m_updateRequestAsyncState.BeginSendAsyncResult.Dispose();
      m_updateRequestAsyncState.BeginUpdateRequestAsyncResult.Dispose();
    }

    private void EndUpdateRequestCallback(IAsyncResult asyncResult)
    {
      try
      {
        lock (m_requestSyncRoot)
        {
          // If the service has been replaced by a reconnected instance, the request is ended on
          // that instance.
          RemoteUpdaterService client = m_remoteUpdaterService.ReconnectedInstance ?? m_remoteUpdaterService;
          using (UpdateTransaction transaction = client.EndUpdateRequest(asyncResult))
          {
            // A missing transaction is reported as Error with Failure.Unknown and still completes
            // the send, so EndSend returns.
            if (transaction == null)
            {
              m_result.ResultState = Result.State.Error;
              m_result.Failure = Failure.Unknown;
              m_updateRequestAsyncState.BeginSendAsyncResult.Complete();
              return;
            }

            bool hasResponse = transaction.Response != null;
            bool isSuccessful = hasResponse && transaction.Response.Succeeded;
            // Success needs both a response and its Succeeded flag, and a timeout takes precedence
            // over the response's failure code. Example: a response with Succeeded false and
            // IsTimeout true gives Error with Failure.Timeout.
            m_result.ResultState = isSuccessful ? Result.State.Success : Result.State.Error;

            if (transaction.IsTimeout)
            {
              m_result.Failure = Failure.Timeout;
            }
            else if (hasResponse)
            {
              m_result.Failure = transaction.Response.Failure;
            }
            else
            {
              m_result.Failure = Failure.Unknown;
            }

            m_updateRequestAsyncState.BeginSendAsyncResult.Complete();
          }
        }
      }
      finally
      {
        ((IDisposable)asyncResult).Dispose();
      }
    }

    #endregion

    #region Nested Type: UpdateRequestAsyncState

    private class UpdateRequestAsyncState
    {
      #region Properties

      public AsyncResult BeginSendAsyncResult { get; set; }
      public AsyncResult BeginUpdateRequestAsyncResult { get; set; }

      #endregion
    }

    #endregion
  }
}
