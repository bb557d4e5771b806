using System;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Cookbook
{
    /// <summary>
    /// Represents a request to get a cookbook for a given identifier.
    /// </summary>
    public class GetCookbookRequest : IRequest<CookbookModel>
    {
        /// <summary>
        /// Gets or sets the identifier of the cookbook.
        /// </summary>
        public Guid CookbookId { get; set; }
    }
}
