namespace QualaZo.Tools.Cuistot.Application.Windows.Enumerations
{
    /// <summary>
    /// Confirmation enum options
    /// </summary>
    public enum ConfirmEnum
    {
        /// <summary>
        /// No warning
        /// </summary>
        NoConfirm,

        /// <summary>
        /// Existing Owner warning
        /// </summary>
        TakeOwnership,

        /// <summary>
        /// Don't take ownership warnings
        /// </summary>
        Skip
    }
}
