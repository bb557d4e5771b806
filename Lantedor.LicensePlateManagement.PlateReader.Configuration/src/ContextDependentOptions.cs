/*
 * Bundles the options tied to a context string: a character height interval and whether multi-lane
 * detection is offered. All setters are private, so the values are set only in the constructor.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// Context dependent options.
    /// </summary>
    public class ContextDependentOptions
    {
        #region Properties

        /// <summary>
        /// Context for which context dependent configuration apply.
        /// </summary>
        public string Context { get; private set; }

        /// <summary>
        /// Character height interval.
        /// </summary>
        public int[] CharacterHeightInterval { get; private set; } = new[] { 15, 150 };

        /// <summary>
        /// Describes whether Multi Lane Detection should be available.
        /// </summary>
        public bool IsMultiLaneSupported { get; private set; }
        #endregion

        #region Constructor

        /// <summary>
        /// Create new instance of <see cref="ContextDependentOptions"/>
        /// </summary>
        /// <param name="context">Context for which context dependent option apply.</param>
        /// <param name="characterHeightInterval">Character height interval.</param>
        /// <param name="isMultiLaneSupported">Describes whether multi lane detection should be available.</param>
        public ContextDependentOptions(string context, int[] characterHeightInterval = null, bool isMultiLaneSupported = false)
        {
            Context = context;

            // A null interval keeps the {15, 150} default. A supplied array is stored as is, not
            // copied, so later changes the caller makes to it show up here.
            if (characterHeightInterval != null)
            {
                CharacterHeightInterval = characterHeightInterval;
            }
            
            IsMultiLaneSupported = isMultiLaneSupported;
        }    
        #endregion       
    }
}
