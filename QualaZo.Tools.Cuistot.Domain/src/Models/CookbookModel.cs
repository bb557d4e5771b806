/*
 * Describes one scheduled batch of packages: when its packages are downloaded and run, its
 * execution window, and its canceled and active flags.
 */
using System;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Domain.Models
{
    public class CookbookModel
    {
        #region Properties

        /// <summary>
        /// Stays at DateTimeOffset.MinValue until the batch completes; IsTerminated treats any
        /// other value as finished.
        /// </summary>
        public DateTimeOffset CompletionTimeUtc { get; set; }

        public Guid CookbookId { get; set; }

        public string Description { get; set; }

        public List<PackageModel> Packages { get; set; }

        public DateTimeOffset ScheduledDownloadTimeUtc { get; set; }

        public DateTimeOffset ScheduledExecutionTimeUtc { get; set; }

        public DateTimeOffset ExecutionEndTime { get; set; }

        public DateTimeOffset ExecutionStartTime { get; set; }

        public bool Canceled { get; set; }

        public bool Active { get; set; }
        #endregion Properties
    }
}
