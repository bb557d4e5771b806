/*
 * Progress of the instruction step inside one package execution, tied back to it by
 * PackageExecutionEntityId, along with the vector values recorded for it.
 */
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects
{
    public class PackageInstructionExecutionEntity
    {
        public int CompletedInstructionIndex { get; set; }
        public int CurrentInstructionIndex { get; set; }
        public string CurrentInstructionDescription { get; set; }

        public PackageExecutionEntity PackageExecutionEntity
        {
            get;
            set;
        }

        public int PackageExecutionEntityId { get; set; }
        public int PackageInstructionExecutionEntityId { get; set; }
        public double CurrentInstructionProgress { get; set; }
        public string CurrentScope { get; set; }
        /// <summary>
        /// Unlike the other collections this one has no initializer, so it is null on a newly built
        /// instance until it is assigned.
        /// </summary>
        public List<PackageInstructionExecutionVectorValueEntity> VectorValueEntities { get; set; }
    }
}
