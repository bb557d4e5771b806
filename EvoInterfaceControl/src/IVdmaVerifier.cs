/*
 * VDMA checks: refresh pointers and clear errors, a busy test, and a running test with status.
 */
namespace EvoInterfaceControl
{
    internal interface IVdmaVerifier
    {
        void UpdatePointersAndResetErrors();
        bool IsBusy();
        bool IsRunning(out uint status);
    }
}
