using System;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Cookbook
{
    /// <summary>
    /// Request for <see cref="IRequest"/> to reschedule the download of a cookbook.
    /// Can be used to change it to download before or after current scheduled date, or set it to download immediately.
    /// </summary>
    public class RescheduleCookbookDownloadRequest : IRequest
    {
        /// <summary>
        /// Gets or sets the cookbook identifier.
        /// </summary>
        public Guid CookbookId { get; set; }

        /// <summary>
        /// New download DateTime in UTC. Use DateTimeOffset.MinValue to download now.
        /// </summary>
        public DateTimeOffset NewDownloadTime { get; set; }
    }
}
