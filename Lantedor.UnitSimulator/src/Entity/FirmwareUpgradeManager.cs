/*
 * Runs a two-step firmware upgrade over HTTP. A Start request arms two one-shot timers and replies
 * with the upload delay and expected down time. An Upload request is accepted only inside the
 * window those timers open: from 5 seconds after Start until 55 seconds after it. A successful
 * upload stops both timers and raises RebootUnit. An early, late or wrongly typed upload is
 * refused with an error status. Timer changes are serialized on timersLock, while the two flags
 * are written by timer callbacks and request handlers.
 */
namespace Lantedor.UnitSimulator.Entity
{
    using System;
    using System.Threading;
    using Lantedor.UnitSimulator.Common;
    using Lantedor.UnitSimulator.Common.Http;
    using Lantedor.UnitSimulator.Http.Commands;

    /// <summary>
    /// Manages firmware upgrade actions.
    /// </summary>
    internal class FirmwareUpgradeManager : IDisposable
    {
        /// <summary>
        /// Sent as text in the Start reply; it equals m_startUploadLifeTime expressed in seconds
        /// (55000 ms).
        /// </summary>
        private const string m_expectedDownTime = "55";
        private const int m_startUploadLifeTime = 55000;
        /// <summary>
        /// m_delayBeforeUpload below is the text form of this value in seconds, so changing one
        /// without the other makes the advertised delay differ from the real one.
        /// </summary>
        private const int m_timeBeforeUpload = 5000;
        private const string m_delayBeforeUpload = "5";
        private readonly object timersLock = new object();
        private Timer m_delayBeforeUploadTimer = null;
        private Timer m_startUpgradeLifeTimer = null;
        /// <summary>
        /// Set true by the delay timer and false by the life timer or by a wrongly typed upload;
        /// Upload refuses every request while it is false.
        /// </summary>
        private bool m_firmwareUpgradeIsAvailable;
        private bool m_isDisposed;
        /// <summary>
        /// True from Start until the delay timer fires; it only selects which refusal message an
        /// unavailable upload receives.
        /// </summary>
        private bool m_isCameraPreparing;

        /// <summary>
        /// Raised after a successful upload, once the response context has been closed.
        /// </summary>
        public event Action RebootUnit;

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareUpgradeManager"/> class.
        /// </summary>
        public FirmwareUpgradeManager()
        {
            m_isCameraPreparing = false;
            this.m_firmwareUpgradeIsAvailable = false;
            // Both timers are created disabled, with infinite due time and period, and only run
            // after Start arms them.
            this.m_startUpgradeLifeTimer = new Timer(StartUpgradeLifeTimerExpired, null, Timeout.Infinite, Timeout.Infinite);
            this.m_delayBeforeUploadTimer = new Timer(DelayBeforeUploadTimerExpired, null, Timeout.Infinite, Timeout.Infinite);
        }

        ///<summary>
        ///Releases the upgrade timers.
        ///</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    this.m_delayBeforeUploadTimer?.Dispose();
                    this.m_startUpgradeLifeTimer?.Dispose();
                }
            }
            m_isDisposed = true;
        }

        /// <summary>
        /// Handles firmware upgrade commands.
        /// </summary>
        /// <param name="action">The command sent to the simulator.</param>
        /// <param name="logger">Logger on which to log.</param>
        public void OnHandleCommand(FirmwareUpgradeCommand action, Logger logger)
        {
            switch (action.Type)
            {
                case FirmwareUpgradeCommand.ActionType.Start:
                {
                    FirmwareUpgradeStart(action, logger);
                    break;
                }
                case FirmwareUpgradeCommand.ActionType.Upload:
                {
                    FirmwareUpgradeUpload(action, logger);
                    break;
                }
            }
        }

        /// <summary>
        /// Closes the upload window. It is also called directly after a wrongly typed upload,
        /// ending that session at once. Change(-1, -1) keeps the timer disarmed until the next
        /// Start.
        /// </summary>
        public void StartUpgradeLifeTimerExpired(object state)
        {
            m_firmwareUpgradeIsAvailable = false;
            lock (timersLock)
            {
                m_startUpgradeLifeTimer.Change(-1, -1);
            }
        }

        private void DelayBeforeUploadTimerExpired(object state)
        {
            // Opens the upload window when the 5-second delay has passed, and ends the preparing
            // state.
            m_firmwareUpgradeIsAvailable = true;
            m_isCameraPreparing = false;
            lock (timersLock)
            {
                m_delayBeforeUploadTimer.Change(-1, -1);
            }
        }

        private void FirmwareUpgradeStart(FirmwareUpgradeCommand action, Logger logger)
        {
            lock (timersLock)
            {
                // Both timers restart from zero on every Start, so a repeated Start moves the
                // window. Example: Start at t=0 s means uploads are accepted from t=5 s until t=55
                // s, and a second Start at t=20 s moves the window to 25–75 s.
                m_firmwareUpgradeIsAvailable = false;
                m_delayBeforeUploadTimer.Change(m_timeBeforeUpload, -1);
                m_startUpgradeLifeTimer.Change(m_startUploadLifeTime, -1);
            }

            m_isCameraPreparing = true;
            // With the current constants the body reads "UploadDelay=5" and "ExpectedDownTime=55",
            // each followed by CRLF.
            string httpResponseBody = "UploadDelay=" + m_delayBeforeUpload + SimulatorHelper.CRLF +
                                      "ExpectedDownTime=" + m_expectedDownTime + SimulatorHelper.CRLF;

            logger.Info("Unit: FirmwareUpgradeStart called.");

            action.Context.Response.Status = HttpResponseStatusCodes.OK;
            action.Context.Response.SetBody(SimulatorHelper.ContentTypeTextPlain, httpResponseBody);

            action.Context.Close();
        }

        private void FirmwareUpgradeUpload(FirmwareUpgradeCommand action, Logger logger)
        {
            if (!m_firmwareUpgradeIsAvailable)
            {
                logger.Error(
                    "Unit: FirmwareUpgradeUpload called without asking for FirmwareUpgrade start or client took too long to start the upgrade");
                action.Context.Response.Status = HttpResponseStatusCodes.PreconditionFailed;
                // Before the delay has passed, m_isCameraPreparing is still true, giving the
                // preparing message; after the life timer has fired, or when Start was never
                // called, it is false.
                string message = m_isCameraPreparing
                    ? "Camera preparing. Can not receive firmware right now"
                    : "Did not ask  to start firmware upgrade or waited too long.";
                action.Context.Response.SetBody(SimulatorHelper.ContentTypeTextPlain, message);
                action.Context.Close();
                return;
            }

            logger.Info("Unit: FirmwareUpgradeUpload called.");

            // Compared as exact strings, so a Content-Type carrying extra parameters does not
            // match the octet-stream value.
            if (action.Context.Request.Header.GetHeaderField("Content-Type").Value !=
                SimulatorHelper.ContentTypeApplicationOctetStream)
            {
                logger.Error("Unit: FirmwareUpgradeUpload error wrong Content-Type received. Received: " +
                             action.Context.Request.Header.GetHeaderField("Content-Type").Value + ", Expected: " +
                             SimulatorHelper.ContentTypeApplicationOctetStream);

                // The response gets no body here, only the 415 status.
                action.Context.Response.Status = HttpResponseStatusCodes.UnsupportedMediaType;
                action.Context.Close();

                // If an attempt was made to upload, we end the upload session, since this is an invalid request.
                this.StartUpgradeLifeTimerExpired(null);
                return;
            }

            // The declared and received sizes are only logged; a difference between them does not
            // change the OK response.
            logger.Info("Expected size of firmware = " + action.Context.Request.Header.GetHeaderField("Content-Length").Value);
            logger.Info("Received size of firmware  = " + action.Context.Request.Body.Length);

            action.Context.Response.Status = HttpResponseStatusCodes.OK;
            action.Context.Close();

            // Stopping both timers cancels any pending callback for this session before the reboot
            // is signalled.
            lock (timersLock)
            {
                m_firmwareUpgradeIsAvailable = false;
                m_delayBeforeUploadTimer.Change(-1, -1);
                m_startUpgradeLifeTimer.Change(-1, -1);
            }

            // Without subscribers the upload still succeeds, but no reboot is signalled.
            RebootUnit?.Invoke();
        }
    }
}
