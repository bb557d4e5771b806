using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Windows.Requests.Misc
{
    /// <summary>
    ///     The class DisableScheduledTask.
    /// </summary>
    /// <seealso cref="IRequest" />
    public class DisableScheduledTaskRequest : IRequest
    {
        /// <summary>
        ///     Gets or sets the name of the task to disable.
        /// </summary>
        /// <value>The name of the task.</value>
        public string TaskName { get; set; }
    }
}
