namespace Lantedor.UnitSimulator.Http.Base
{
    /// <summary>
    /// Define handler interface to treat each commands.
    /// </summary>
    public interface ICommandHandler
    {
        void HandleCommand(ICommand command);
    }
}
