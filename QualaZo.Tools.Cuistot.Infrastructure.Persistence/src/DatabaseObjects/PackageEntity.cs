/*
 * Persisted package that belongs to one cookbook, with its transfers and executions as child
 * collections. CookbookEntityId and the CookbookEntity navigation link it to the owning cookbook.
 * PackageEntityId is the integer key, and PackageId is the Guid identity that requests such as
 * package cleanup use.
 */
using System;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects
{
    public class PackageEntity
    {
        public bool CanBeUninstalled { get; set; }
        public CookbookEntity CookbookEntity { get; set; }
        public int CookbookEntityId { get; set; }
        public string Description { get; set; }
        public string FailureReason { get; set; }
        public bool IsHotFix { get; set; }
        public string Name { get; set; }
        public int PackageEntityId { get; set; }
        public List<PackageExecutionEntity> PackageExecutionEntities { get; }
        public Guid PackageId { get; set; }
        public List<PackageTransferEntity> PackageTransferEntities { get; }

        [Obsolete("This property is not used anymore.")]
        public bool SignatureIsValid { get; set; }

        public string SourceUri { get; set; }
        public int Status { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Both lists are created here, so adding a transfer or an execution to a new package never
        /// meets a null collection.
        /// </summary>
        public PackageEntity()
        {
            // Required for entity framework, need to initialize to avoid data integrity issues.
            PackageExecutionEntities = new List<PackageExecutionEntity>();
            PackageTransferEntities = new List<PackageTransferEntity>();
        }
    }
}
