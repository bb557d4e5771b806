/*
 * Persisted row for one cookbook: its Guid identity, its schedule and completion times, the cancel
 * and active flags, failure text and the packages it owns. The cookbook handlers load it by
 * CookbookId and change these fields.
 */
using System;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects
{
    /// <summary>
    ///     Represents the database mapping of cookbook entity.
    /// </summary>
    public class CookbookEntity
    {
        public DateTimeOffset CompletionTimeUtc { get; set; }
        public int CookbookEntityId { get; set; }
        public Guid CookbookId { get; set; }
        public string Description { get; set; }
        public string FailureReason { get; set; }
        /// <summary>
        /// The list is created in the constructor, so it is never null. The cancel handler's
        /// Include fills it.
        /// </summary>
        public List<PackageEntity> PackageEntities { get; }
        public DateTimeOffset ScheduledDownloadTimeUtc { get; set; }
        public DateTimeOffset ScheduledExecutionTimeUtc { get; set; }
        public bool Canceled { get; set; }
        public bool Active { get; set; }

        public CookbookEntity() => PackageEntities = new List<PackageEntity>();
    }
}
