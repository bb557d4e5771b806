namespace QualaZo.Common.Settings
{
    internal interface IResetUiValue
    {
        /// <summary>
        /// Resets all the UiValues of the class to default.
        /// </summary>
        void Reset();
    }
}
