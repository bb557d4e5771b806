using System;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;
using Microsoft.AspNetCore.JsonPatch;

namespace QualaZo.Tools.Cuistot.Application.Requests.Cookbook
{
    /// <summary>
    /// Request to patch a cookbook.
    /// </summary>
    public class PatchCookbookRequest : IRequest
    {
        /// <summary>
        /// Gets or sets the cookbook identifier.
        /// </summary>
        public Guid CookbookId { get; set; }

        /// <summary>
        /// Gets or sets patches to make on the cookbook.
        /// </summary>
        public JsonPatchDocument<CookbookModel> Patches { get; set; }
    }
}
