namespace QualaZo.Common.Settings
{
    /// <summary>
    /// Interface for user interface elements holding values.
    /// </summary>
    internal interface IUiValue
    {
        /// <summary>
        /// Meta-data describing a variable.
        /// </summary>
        Variable Variable { get;  }
        /// <summary>
        /// This is the value corresponding to the UI.
        /// </summary>
        object UiValue { get; }
        /// <summary>
        /// In case the value is an array the element index is given.
        /// </summary>
        int Index { get; }

        /// <summary>
        /// Configure the instance value of the struct.
        /// </summary>
        /// <param name="pStruct">instance value of a struct;</param>
        void SetStructVariable(object pStruct);
       
        /// <summary>
        /// Send the UI modified value to the parent.
        /// </summary>
        void UpdateUiValue();
    }
}
