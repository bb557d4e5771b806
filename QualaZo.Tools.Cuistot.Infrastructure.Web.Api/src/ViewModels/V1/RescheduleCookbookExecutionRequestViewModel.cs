using System;
using System.ComponentModel.DataAnnotations;

namespace QualaZo.Tools.Cuistot.Infrastructure.Web.Api.ViewModels.V1
{
    /// <summary>Model required to reschedule the execution part of a cookbook.</summary>
    public class RescheduleCookbookExecutionRequestViewModel
    {
        /// <summary>The cookbook ID.</summary>
        public string CookbookId { get; set; }

        /// <summary>The new scheduled execution date/time in UTC for the cookbook.</summary>
        public DateTimeOffset NewExecutionTime { get; set; }
    }
}
