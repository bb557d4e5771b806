/*
 * One named value within a scope, stored as text and attached to an instruction execution through
 * PackageInstructionExecutionEntityId.
 */
namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects
{
    public class PackageInstructionExecutionVectorValueEntity
    {
        public PackageInstructionExecutionEntity PackageInstructionExecutionEntity
        {
            get;
            set;
        }

        public int PackageInstructionExecutionEntityId { get; set; }
        public string Scope { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public int PackageInstructionExecutionVectorValueEntityId { get; set; }
    }
}
