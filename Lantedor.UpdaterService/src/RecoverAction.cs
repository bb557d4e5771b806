/*
 * Two recovery choices: take no action, or restart.
 */
namespace Lantedor.Updater
{
    public enum RecoverAction
    {
        None,
        Restart,
    }
}
