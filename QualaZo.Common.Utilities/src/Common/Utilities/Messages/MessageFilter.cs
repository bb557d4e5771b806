/*
 * Sits between a message provider and a target listener and forwards only the messages the target
 * asked for. A live message goes through AddMessage, which drops DebugInfo messages, anything
 * outside the allowed types or categories (a null array allows all), and any Guid already
 * forwarded, then calls the target. On the initialization event a provider sends, the filter can
 * pull the provider's history instead. The same checks apply to those messages, so one message
 * reaches the target at most once, whether it arrives live or from history.
 */
using System;
using QualaZo.Common.Utilities.Collections;
using QualaZo.Common.Utilities.Events;

namespace QualaZo.Common.Utilities.Messages
{
    public class MessageFilter : IMessageListener
    {
        #region Membres

        private readonly IMessageListener _targetListener;
        private readonly MessageType[] _allowedMessageTypes;
        private readonly string[] _allowedMessageCategories;
        private readonly bool _getHistoryOnInitialization;

        private readonly Object _lock = new Object();
        /// <summary>
        /// Used as a set of Guids already forwarded. The values are always null and entries are
        /// never removed, so duplicates are rejected for the filter's whole lifetime.
        /// </summary>
        private readonly SafeDictionary<Guid, object> _historyMessageDictionary = new SafeDictionary<Guid, object>();

        #endregion

        #region Constructors

        public MessageFilter(IMessageListener pTargetListener,
            MessageType[] pAllowedMessageTypes,
            string[] pAllowedMessageCategories,
            bool pGetHistoryOnInitialization)
        {
            _targetListener = pTargetListener;
            // The arrays are cloned so later changes to the caller's arrays do not change what
            // this filter accepts.
            _allowedMessageTypes = (pAllowedMessageTypes == null ? null : (MessageType[])pAllowedMessageTypes.Clone());
            _allowedMessageCategories = (pAllowedMessageCategories == null ? null : (string[])pAllowedMessageCategories.Clone());
            _getHistoryOnInitialization = pGetHistoryOnInitialization;
        }

        public MessageFilter(IMessageListener pTargetListener,
            MessageType[] pAllowedMessageTypes,
            bool pGetHistoryOnInitialization)
            : this(pTargetListener, pAllowedMessageTypes, null, pGetHistoryOnInitialization)
        {
        }

        public MessageFilter(IMessageListener pTargetListener,
            string[] pAllowedMessageCategories,
            bool pGetHistoryOnInitialization)
            : this(pTargetListener, null, pAllowedMessageCategories, pGetHistoryOnInitialization)
        {
        }

        #endregion

        #region Private Methods

        private void GetMessagesFromHistory(IMessageProvider pProvider)
        {
            if(pProvider == null) { return; }

            // The provider filters by category itself; types and duplicates are checked afterwards
            // in AddMessage.
            var aMessages = pProvider.GetMessagesFromHistory(_allowedMessageCategories);
            if(aMessages == null) { return;  }
            foreach(var aMessage in aMessages)
            {
                AddMessage(pProvider, aMessage);
            }
        }

        private void AddMessage(IMessageProvider pProvider, Message pMessage)
        {
            if(pMessage == null) { return; }

            if(!IsMessageTypeAccepted(pMessage)) { return; }

            if(!IsMessageCategoryAccepted(pMessage)) { return; }

            // The id is recorded only after the type and category checks pass, so the set holds
            // only messages that were actually forwarded.
            if(!AddMessageToHistoryQueue(pMessage)) { return;  }

            if(_targetListener != null)
            {
                _targetListener.HandleMessageChanged(pProvider, new MessageEventArgs(pMessage));
            }
        }

        private bool IsMessageTypeAccepted(Message pMessage)
        {
            if(pMessage == null) { return false;  }

            // The debug info messages can be set only by the developer at development time.
            // So if we receive such a message at run-time, it means that someone forgot to
            // remove the message in the final release. In such case, the debug info message
            // must not be transmitted.
            if(pMessage.MessageType == MessageType.DebugInfo) { return false;  }

            // Message type not defined, get all messages
            if(_allowedMessageTypes == null) { return true;  }

            foreach(var aAllowedMessageType in _allowedMessageTypes)
            {
                if(pMessage.MessageType == aAllowedMessageType) { return true; }
            }

            return false;
        }

        private bool IsMessageCategoryAccepted(Message pMessage)
        {
            if(pMessage == null) { return false;  }

            // Category not defined, get messages from all categories
            if(_allowedMessageCategories == null) { return true; }

            foreach(var aAllowedMessageCategory in _allowedMessageCategories)
            {
                // Categories compare case-insensitively through ToLower, so an allowed "Network"
                // matches a message category of "network".
                if(pMessage.Category.ToLower() == aAllowedMessageCategory.ToLower()) { return true; }
            }

            return false;
        }

        private bool AddMessageToHistoryQueue(Message pMessage)
        {
            if(pMessage == null) { return false; }

            lock(_lock)
            {
                // The check and the add happen under one lock, so the same message delivered from
                // two threads at once, one from history and one live, cannot pass twice.
                if(_historyMessageDictionary.ContainsKey(pMessage.MessageId))
                {
                    return false;
                }

                _historyMessageDictionary.Add(pMessage.MessageId, null);
            }

            return true;
        }

        #endregion

        #region IMessageListener Members

        public void HandleMessageChanged(IMessageProvider source, MessageEventArgs e)
        {
            if (e == null) { return; }

            if (!e.Initialization)
            {
                AddMessage( source, e.Message);
            }
            else
            {
                // Initialization events carry no message to forward. With history enabled, the
                // provider's past messages are replayed through AddMessage; otherwise the event is
                // ignored.
                if (_getHistoryOnInitialization)
                {
                    GetMessagesFromHistory(source);
                }
            }
        }

        #endregion

    }
}
