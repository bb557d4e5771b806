using System;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Cookbook
{
    /// <summary>
    /// Request to cancel a cookbook.
    /// </summary>
    public class CancelCookbookRequest : IRequest
    {
        /// <summary>
        /// Gets or sets the identifier of the cookbook to cancel.
        /// </summary>
        public Guid CookbookId { get; set; }
    }
}
