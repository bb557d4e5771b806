using System;

namespace Lantedor
{
    /// <summary>
    /// Simple Disposable used to compose disposal sequence.
    /// Usefull to compose IDisposable object without implementing IDisposable.
    /// </summary>
    public class ComposedDisposable : Disposable
    {
        #region Public methods

        /// <summary>
        /// Inject a new disposal action in the cleaning sequence.
        /// </summary>
        /// <param name="action">disposing action</param>
        public new void AddDisposeAction(Action action)
        {
            base.AddDisposeAction(action);
        }

        /// <summary>
        /// Take ownership of the disposable
        /// </summary>
        /// <typeparam name="T">Type of disposable object</typeparam>
        /// <param name="disposable">object to take ownership</param>
        /// <returns>the instance of <paramref name="disposable"/></returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="disposable"/> cannot be null.</exception>
        /// <exception cref="Lantedor.ObjectDisposedException">the <see cref="Disposable.IsDisposed"/> is true.</exception>
        public new T AddDisposableMember<T>(T disposable)
            where T : IDisposable
        {
            return base.AddDisposableMember(disposable);
        }

        /// <summary>
        /// Convenience method to throw an ObjectDisposedException if the property <see cref="Disposable.IsDisposed"/> is true.
        /// </summary>
        /// <exception cref="Lantedor.ObjectDisposedException">the <see cref="Disposable.IsDisposed"/> is true.</exception>
        public new void ThrowIfDisposed()
        {
            base.ThrowIfDisposed();
        }

        /// <summary>
        /// Convenience method to throw an ObjectDisposedException using objectName if the property <see cref="Disposable.IsDisposed"/> is true.
        /// </summary>
        /// <param name="objectName">name of the object</param>
        /// <exception cref="Lantedor.ObjectDisposedException">the <see cref="Disposable.IsDisposed"/> is true.</exception>
        public new void ThrowIfDisposed(string objectName)
        {
            base.ThrowIfDisposed(objectName);
        }
        #endregion
    }
}
