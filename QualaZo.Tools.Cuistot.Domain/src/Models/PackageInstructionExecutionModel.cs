/*
 * Tracks where a recipe run stands among its instructions: the last completed index, and the
 * current index with its description and its own progress.
 */
namespace QualaZo.Tools.Cuistot.Domain.Models
{
    public class PackageInstructionExecutionModel
    {
        #region Properties

        public int CompletedInstructionIndex { get; set; }

        public string CurrentInstructionDescription { get; set; }

        public int CurrentInstructionIndex { get; set; }

        public double CurrentInstructionProgress { get; set; }

        #endregion Properties
    }
}
