using System;
using System.ComponentModel.DataAnnotations;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>Model required to reschedule the download part of a cookbook.</summary>
    public class RescheduleCookbookDownloadRequestViewModel
    {
        /// <summary>The cookbook ID.</summary>
        public string CookbookId { get; set; }

        /// <summary>The new scheduled download date/time in UTC for the cookbook.</summary>
        public DateTimeOffset NewDownloadTime { get; set; }
    }
}
