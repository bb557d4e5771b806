using System;

namespace QualaZo.LPR.Interface
{
    /// <summary>
    /// Information that is related to the given pattern of the set of characters read on the plate with their positioning
    /// </summary>
    public class ComponentPatternInfo : IComparable<ComponentPatternInfo>, IComparable
    {
        public const int InvalidIndex = -1;
        public const int UnknownGroupId = -1;

        public ComponentPatternInfo()
        {
            PlateAreaIndex = InvalidIndex;
            StackedCharacterLineIndex = InvalidIndex;
            ComponentGroupId = UnknownGroupId;
        }

        public ComponentPatternInfo(int plateLineIndex = InvalidIndex, int stackedCharacterLineIndex = InvalidIndex, int componentGroupId = UnknownGroupId)
        {
            PlateAreaIndex = plateLineIndex;
            StackedCharacterLineIndex = stackedCharacterLineIndex;
            ComponentGroupId = componentGroupId;
        }

        public ComponentPatternInfo(ComponentPatternInfo other)
            : this(other.PlateAreaIndex, other.StackedCharacterLineIndex, other.ComponentGroupId)
        {
        }

        #region Public members

        /// <summary>
        /// Gets or sets the index of the plate area in witch this character was read.
        /// </summary>
        /// <value>
        /// The index of the plate area.
        /// </value>
        public int PlateAreaIndex { get; set; }
        public bool IsStackedCharacter { get { return StackedCharacterLineIndex != InvalidIndex; } }
        /// <summary>
        /// Gets or sets the index in witch stacked line is this component.
        /// </summary>
        /// <value>
        /// The index of the stacked character line.
        /// </value>
        public int StackedCharacterLineIndex { get; set; }
        /// <summary>
        /// Gets or sets the identifier of the component group.
        /// </summary>
        /// <value>
        /// The identifier of the component group.
        /// </value>
        public int ComponentGroupId { get; set; }

        #endregion


        #region IComparable Members
        /// <summary>
        /// This method accepts any object as the method argument.
        /// If we accidentally enter the wrong type of object to be compared, ArgumentException will be thrown.
        /// </summary>
        /// <param name="obj">The object that is being compared to this instance.</param>
        /// <returns>
        /// A signed integer that indicates the relative values of this instance and the value argument object.
        /// </returns>
        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return 1;
            }

            ComponentPatternInfo patternInfo = obj as ComponentPatternInfo;
            if (patternInfo != null)
            {
                return CompareToPatternInfo(patternInfo);
            }
            throw new ArgumentException("Cannot compare instances of different types.");
        }

        public int CompareTo(ComponentPatternInfo other)
        {
            return CompareToPatternInfo(other);
        }

        protected int CompareToPatternInfo(ComponentPatternInfo other)
        {
            if (PlateAreaIndex != other.PlateAreaIndex)
            {
                return (PlateAreaIndex < other.PlateAreaIndex) ? -1 : 1;
            }

            // Both are part of stacked character line
            if (IsStackedCharacter && other.IsStackedCharacter)
            {
                if (StackedCharacterLineIndex != other.StackedCharacterLineIndex)
                {
                    return (StackedCharacterLineIndex < other.StackedCharacterLineIndex) ? -1 : 1;
                }
                else
                {
                    return 0;
                }
            }

            return 0;
        }
        #endregion
    }
}
