/*
 * Contract for controls whose variable's expanded state can be toggled.
 */
namespace QualaZo.Common.Settings
{
    internal interface IUiExpanded
    {
        Variable Variable { get; }
        void ToggleIsExpanded();
    }
}
