/*
 * Base class of the disposable objects of the library: Dispose runs OnDispose once, then the
 * dispose actions and members registered by the subclass, last registered first.
 */
using System;
using System.Collections.Generic;

namespace Lantedor
{
    public abstract class Disposable : IDisposable
    {
        private readonly object m_disposeLock = new object();
        private List<Action> m_disposeActions;

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            lock (m_disposeLock)
            {
                if (IsDisposed)
                {
                    return;
                }

                IsDisposed = true;
            }

            OnDispose();
            GC.SuppressFinalize(this);
        }

        protected virtual void OnDispose()
        {
            List<Action> actions;
            lock (m_disposeLock)
            {
                actions = m_disposeActions;
                m_disposeActions = null;
            }

            if (actions == null)
            {
                return;
            }

            for (var i = actions.Count - 1; i >= 0; i--)
            {
                actions[i]();
            }
        }

        protected void AddDisposeAction(Action action)
        {
            Guard.ArgumentNotNull(action, "action");
            lock (m_disposeLock)
            {
                if (m_disposeActions == null)
                {
                    m_disposeActions = new List<Action>();
                }

                m_disposeActions.Add(action);
            }
        }

        protected T AddDisposableMember<T>(T disposable)
            where T : IDisposable
        {
            if (disposable != null)
            {
                AddDisposeAction(disposable.Dispose);
            }

            return disposable;
        }

        /// <summary>
        /// Disposes the object when it is disposable; returns whether it was.
        /// </summary>
        public static bool TryDispose(object instance)
        {
            var disposable = instance as IDisposable;
            if (disposable == null)
            {
                return false;
            }

            disposable.Dispose();
            return true;
        }

        protected void ThrowIfDisposed()
        {
            ThrowIfDisposed(GetType().FullName);
        }

        protected void ThrowIfDisposed(string objectName)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(objectName);
            }
        }
    }
}
