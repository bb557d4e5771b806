using System;
using System.Collections.Generic;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using QualaZo.Tools.Cuistot.Domain.Models;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Cookbook
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to create a new cookbook.
    /// </summary>
    public class CreateCookbookRequest : IRequest<CookbookModel>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public CreateCookbookRequest()
        {
            this.Packages = new List<CreatePackageRequest>();
        }

        /// <summary>
        /// Gets or sets the description of the cookbook.
        /// </summary>
        public String Description { get; set; }

        /// <summary>
        /// Gets or set a scheduled time for downloading the cookbook (UTC). When not defined, the cookbook is downloaded immediately.
        /// </summary>
        public DateTimeOffset ScheduledDownloadTimeUtc { get; set; }

        /// <summary>
        /// Gets or set a scheduled time for executing the cookbook (UTC). When not defined, the cookbook is executed immediately.
        /// </summary>
        public DateTimeOffset ScheduledExecutionTimeUtc { get; set; }

        /// <summary>
        /// Gets or sets the packages defined by the cookbook.
        /// </summary>
        public List<CreatePackageRequest> Packages { get; set; }
    }
}
