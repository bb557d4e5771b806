/*
 * Keeps offline-capable messages in a list that survives restarts through OfflineStatus.bin in the
 * application base directory. The list is loaded from that file on construction, grows through
 * Store, and is written back with BinaryFormatter on disposal when it is not empty.
 * ClearOfflineStatus empties both the list and the file, and callers enumerate the stored messages
 * directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging;

namespace Lantedor.Updater.Handlers.Services
{
    /// <summary>
    ///     Manages messages sent when the connection to the Provider is down.
    /// </summary>
    /// <typeparam name="TMessage"></typeparam>
    internal sealed class OfflineMessageManager<TMessage> : IDisposable, IEnumerable<TMessage>
        where TMessage : IUpdaterMessage
    {
        private readonly IList<TMessage> m_offlineMessages;

        /// <summary>
        ///     Initializes a new instance of the OfflineMessageManager&lt;TMessage&gt; class.
        /// </summary>
        public OfflineMessageManager()
        {
            // A missing or unreadable file starts the manager with an empty list rather than
            // failing.
            m_offlineMessages = ReloadOfflineStatus();
        }

        #region IDisposable Members
        private bool m_disposed;

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        ///     Releases unmanaged and managed resources.
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;

            // Only Dispose() reaches the persisting path; a false argument just marks the object
            // disposed.
            if (!disposing)
            {
                return;
            }

            // An empty list writes nothing, leaving any existing file as it is.
            if (m_offlineMessages.Count == 0)
            {
                return;
            }

            try
            {
                PersistOfflineStatus();
            }
            catch (Exception ex)
            {
                // Write failures are logged at debug level and swallowed, so those messages are
                // not available to the next run.
                Logger.Instance.WriteDebug(ex.Message);
            }
        }
        #endregion

        /// <summary>
        ///     Clears the stored offline status.
        /// </summary>
        public void ClearOfflineStatus()
        {
            // The in-memory list is cleared even if deleting the file fails; delete errors are
            // only logged.
            m_offlineMessages.Clear();

            string filePath = GetOfflineFilePath();

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteDebug(ex.Message);
            }
        }

        #region IEnumerable<TMessage> Members
        /// <summary>
        ///     Gets the enumerator.
        /// </summary>
        /// <returns>The enumerator</returns>
        public IEnumerator<TMessage> GetEnumerator()
        {
            return m_offlineMessages.GetEnumerator();
        }
        #endregion

        public void Store(TMessage updaterMessage)
        {
            // Messages that cannot be offline are dropped without logging.
            if (!updaterMessage.CanBeOffline)
            {
                return;
            }

            string notice = string.Format("Transceiver is not connected: message {0} is saved.", updaterMessage
                .GetType().Name);
            Logger.Instance.WriteDebug(TraceSourceType.Transceiver, notice);
            updaterMessage.IsOffline = true;
            m_offlineMessages.Add(updaterMessage);
        }

        #region Helpers
        private static string GetOfflineFilePath()
        {
            // The path does not depend on TMessage, so every instance of this class, whatever its
            // message type, reads and writes the same file.
            return Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "OfflineStatus.bin");
        }

        private static IList<TMessage> ReloadOfflineStatus()
        {
            string filePath = GetOfflineFilePath();

            if (!File.Exists(filePath))
            {
                return new List<TMessage>();
            }

            IList<TMessage> messages = null;
            try
            {
                using (Stream streamRead = File.OpenRead(filePath))
                {
                    var formatter = new BinaryFormatter();
                    // The as cast yields null if the file holds some other type, for example a
                    // list of another message type; the finally block then substitutes an empty
                    // list, as it does after a read error.
                    messages = formatter.Deserialize(streamRead) as IList<TMessage>;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteDebug(ex.Message);
            }
            finally
            {
                if (messages == null)
                {
                    messages = new List<TMessage>();
                }
            }

            return messages;
        }

        #region IEnumerable Members
        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_offlineMessages.GetEnumerator();
        }
        #endregion

        private void PersistOfflineStatus()
        {
            // File.Create replaces any earlier file with the full current list.
            using (Stream streamWrite = File.Create(GetOfflineFilePath()))
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(streamWrite, m_offlineMessages);
            }
        }
        #endregion
    }
}
