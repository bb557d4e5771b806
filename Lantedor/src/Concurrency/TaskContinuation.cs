namespace Lantedor.Concurrency
{
    using System.Threading.Tasks;

    using Lantedor.Threading.Tasks;
    using System.Runtime.ExceptionServices;

    /// <summary>
    /// A continuation for an asynchronous operation represented by a task.
    /// </summary>
    public class TaskContinuation : Continuation
    {
        /// <summary>
        /// Gets the task.
        /// </summary>
        public Task Task { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskContinuation"/> class.
        /// </summary>
        /// <param name="task">The task.</param>
        public TaskContinuation(Task task)
        {
            Task = task;
            task.ContinueWithInline(t =>
            {
                CallbackException = t.GetFaultOrCanceledException();
                Callback();
            });
        }
    }

    /// <summary>
    /// A continuation for an asynchronous operation represented by a task.
    /// </summary>
    /// <typeparam name="T">The return type of the underlying task.</typeparam>
    public class TaskContinuation<T> : TaskContinuation
    {
        /// <summary>
        /// Gets the task.
        /// </summary>
        public new Task<T> Task { get { return (Task<T>)base.Task; } }

        /// <summary>
        /// Gets the value of the asynchronous operation that the continuation is executed for.
        /// </summary>
        public T Result { get { return Task.GetResultOrRethrow(); } }

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskContinuation&lt;T&gt;" /> class.
        /// </summary>
        /// <param name="task">The task.</param>
        public TaskContinuation(Task<T> task)
            : base(task)
        { }
    }
}
