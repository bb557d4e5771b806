/*
 * Immutable event data carrying a Message and a flag that tells whether it was raised during
 * initialization. Both values are fixed by the constructor and exposed only through read-only
 * properties; the one-argument constructor sets the flag to false.
 */
using System;

namespace QualaZo.Common.Utilities.Messages
{
    /// <summary>
    /// This class contains all messages for the messenger.
    /// </summary>
    [Serializable]
    public sealed class MessageEventArgs : EventArgs
    {
        /// <summary>
        /// Message type.
        /// </summary>
        private Message _message;

        /// <summary>
        /// True if the message is initialization.
        /// </summary>
        private bool _initialization;

        /// <summary>
        /// Current value of the Message. Read only.
        /// </summary>
        public Message Message
        {
            get
            {
                return _message;
            }
        }

        /// <summary>
        /// Current value of the Initialization flag. Read only.
        /// </summary>
        public bool Initialization
        {
            get
            {
                return _initialization;
            }
        }

        #region Constructor
        /// <summary>
        /// Initilialize the message.
        /// </summary>
        /// <param name="pMessage"></param>
        /// <param name="pInitialization"></param>
        public MessageEventArgs(Message pMessage, bool pInitialization)
        {
            _message = pMessage;
            _initialization = pInitialization;
        }

        /// <summary>
        /// Initialize the message as a standard one.
        /// </summary>
        /// <param name="pMessage"></param>
        public MessageEventArgs(Message pMessage): this(pMessage, false)
        {
        }
        #endregion
    }
}
