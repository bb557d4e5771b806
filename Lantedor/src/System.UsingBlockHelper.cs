/*
 * Turns a cleanup action, optionally bound to an object, into an IDisposable so that a using block
 * runs it on every exit path. The action is wrapped in a struct whose Dispose calls it at most
 * once per instance, using a flag that is set only after the action returns. DisposableAction
 * stays private and reaches callers only as a boxed IDisposable. DisposableObject<T> is public and
 * returned by value, so its run-once flag belongs to each copy.
 */
using System;

namespace Lantedor
{
    /// <summary>
    /// Provides variants of the using directive that can be used in situations where an
    /// IDisposable impelemntation would be too impractical or inefficient and would typically
    /// be wrapped in a finally block inside a simple try/finally directive.
    /// </summary>
    /// <remarks>
    /// Using typically requires to a create an entire new class even if only wraping a simple
    /// action and does not allow one to pass parameters to the finally block.
    /// The 'DisposableAction' struct typically exposed implicitly can be used as a simple
    /// wrapper around an action that will be called when the using code path returns.
    /// If the action should manipulate an object, considering correctly the object is still
    /// alive when the action gets called, use the 'AsDisposable' extension method.
    /// Anyway, use try\finally if possible but if not and you need this kind of functionality,
    /// here is some help to reduce the boiler plate a little.
    /// </remarks>
    public static class UsingBlockHelper
    {
        /// <summary>
        /// Wraps an action in an IDisposable so it can be used inside a using block which can
        /// then execute the action wrapped when returning from the using block through any
        /// method possible (not throwing a bad access exception).
        /// </summary>
        /// <param name="actionToExecuteInFinallyBlock">Action that will eventually get called from the dispose method of the returned IDisposable.</param>
        /// <returns>An action that will get called as if you had used a try\finally statement.</returns>
        /// <exception cref="ArgumentNullException">Thrown if the given action is null.</exception>
        public static IDisposable WrapActionToAllowExecutionInFinallyClause(Action actionToExecuteInFinallyBlock)
        {
            // The check here throws before any struct is built. The DisposableAction constructor
            // repeats it for direct construction.
            if (actionToExecuteInFinallyBlock == null)
            {
                throw new ArgumentNullException(nameof(actionToExecuteInFinallyBlock));
            }

            // Returning the struct as IDisposable boxes it. All callers holding this reference
            // share one m_disposed flag, so repeated Dispose calls run the action once.
            return new DisposableAction(actionToExecuteInFinallyBlock);
        }

        /// <summary>
        /// Creates a wrapper that allows to execute an action against an object when returning from
        /// a using block through any instruction possible (and not throwing a reference exception
        /// in the process, as opposed to simple using which would assume the object is still valid.
        /// This variant, unlike the one exposed above, allows you to create an object instance as
        /// you would typically had to do using the using directive but exposes the object as a
        /// property instead of inside the using code block and accepts the action wrapping the
        /// finally code as a constructor argument instead of simple a static method as function
        /// argument.
        /// </summary>
        /// <typeparam name="T">Type of the object that will be wrapped and that the action wrapped will get notified about.</typeparam>
        /// <param name="o">Object that we created for basic usage within the using block and that must get passed to the finally block anyway.</param>
        /// <param name="actionToExecuteInFinallyBlock">Action to make execute in a finally block as if using the try\finally directive.</param>
        /// <returns>An IDisposable wrapping the action and the object that will get passed back to allow procedural programing in the finally block.</returns>
        /// <exception cref="ArgumentNullException">Thrown if the given action is null.</exception>
        public static DisposableObject<T> AsDisposable<T>(this T o, Action<T> actionToExecuteInFinallyBlock)
        {
            // The constructor rejects a null action, but o may be null. A copy of the returned
            // struct made by assignment carries its own m_disposed flag, so disposing two copies
            // runs the action twice.
            return new DisposableObject<T>(o, actionToExecuteInFinallyBlock);
        }

        /// <summary>
        /// Dispose action.
        /// </summary>
        private struct DisposableAction : IDisposable
        {
            /// <summary>
            /// Makes Dispose run the action at most once for this instance or its box.
            /// </summary>
            private bool m_disposed;
            private readonly Action m_wrappedAction;

            /// <summary>
            /// Creates a wrapper around an action that will be run from the dispose method.
            /// </summary>
            /// <param name="actionToWrap">Action to wrap.</param>
            /// <exception cref="ArgumentNullException">Thrown if the given action is null.</exception>
            public DisposableAction(Action actionToWrap)
            {
                if (actionToWrap == null)
                {
                    throw new ArgumentNullException(nameof(actionToWrap));
                }

                m_wrappedAction = actionToWrap;
                m_disposed = false;
            }

            /// <summary>
            /// Executes the action if it has not been executed yet by a previous dispose call.
            /// </summary>
            public void Dispose()
            {
                if (m_disposed)
                    return;
                // If the action throws, the next line never runs, the flag stays false, and a
                // later Dispose call runs the action again.
                m_wrappedAction();
                m_disposed = true;
            }
        }

        /// <summary>
        /// Dispose action with reference.
        /// </summary>
        public struct DisposableObject<T> : IDisposable
        {
            /// <summary>
            /// Passed to the action on Dispose and returned by UnWrap.
            /// </summary>
            private T m_wrappedObject;
            private readonly Action<T> m_actionToExecuteInFinallyBlock;
            private bool m_disposed;

            /// <summary>
            /// Creates a wrapper around an object and an action. The action will execute in a finally directive
            /// using as parameter the object that was passed here. Use the <see cref="UnWrap"/> method to access
            /// the object in the using code path.
            /// </summary>
            /// <param name="wrappedObject">Object that will be passed to the parameter of the action.</param>
            /// <param name="actionToExecuteInFinallyBlock">Action that will be called from the dispose method as if it was in a finally code path.</param>
            /// <exception cref="ArgumentNullException">Thrown if the given action is null.</exception>
            public DisposableObject(
                T wrappedObject,
                Action<T> actionToExecuteInFinallyBlock)
            {
                if (actionToExecuteInFinallyBlock == null)
                {
                    throw new ArgumentNullException(nameof(actionToExecuteInFinallyBlock));
                }

                m_wrappedObject = wrappedObject;
                m_actionToExecuteInFinallyBlock = actionToExecuteInFinallyBlock;
                m_disposed = false;
            }

            /// <summary>
            /// Executes the action with as argument the object given at construction.
            /// </summary>
            public void Dispose()
            {
                if (m_disposed)
                    return;
                // The action receives the value captured at construction. For a value-type T,
                // changes made through UnWrap's copy are not seen here.
                m_actionToExecuteInFinallyBlock(m_wrappedObject);
                // The flag is set only after a successful run, so an action that threw will be
                // retried by the next Dispose.
                m_disposed = true;
            }

            /// <summary>
            /// Gets the wrapped object so it can be utilized within the using block (or even outside
            /// of it, after if you do not need the action called since the action might make use of
            /// the object in an unsafe manner).
            /// </summary>
            /// <returns>Object that was passed to the constructor.</returns>
            public T UnWrap()
            {
                // For a reference type T this is the same object the action will receive. For a
                // value type it is a copy.
                return m_wrappedObject;
            }
        }
    }
}
