namespace QualaZo.Tools.Cuistot.Application.Constants
{
    /// <summary>
    /// That class exist to offer an unified way to access instruction's specifications
    /// </summary>
    public class InstructionConstants
    {
        /// <summary>
        /// The Output specification's name
        /// used by an instruction
        /// </summary>
        public const string OutputSpecification = "Output";
        /// <summary>
        /// The Name specification's name
        /// used by an instruction
        /// </summary>
        public const string NameSpecification = "Name";
        /// <summary>
        /// The NewValue specification's name
        /// used by an instruction
        /// </summary>
        public const string NewValueSpecification = "NewValue";
        /// <summary>
        /// The Value specification's name
        /// used by an instruction
        /// </summary>
        public const string ValueSpecification = "Value";
    }
}
