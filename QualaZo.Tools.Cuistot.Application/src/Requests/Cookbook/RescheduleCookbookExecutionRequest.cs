using System;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Cookbook
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to reschedule the execution of a cookbook.
    /// Can be used to change it to execute before or after current scheduled date, or set it to execute immediately.
    /// </summary>
    public class RescheduleCookbookExecutionRequest : IRequest
    {
        /// <summary>
        /// Gets or sets the cookbook identifier.
        /// </summary>
        public Guid CookbookId { get; set; }

        /// <summary>
        /// New execution DateTime in UTC. Use DateTimeOffset.MinValue to execute now.
        /// </summary>
        public DateTimeOffset NewExecutionTime { get; set; }
    }
}
