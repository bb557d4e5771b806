namespace EvoInterfaceControl
{
    /// <summary>
    /// Unprotected; need to call ProtectFromChangesWhileCommitted (and restore) by user otherwise bad.
    /// </summary>
    public interface IFpgaMemoryAccess : IFpgaMemoryAccessReadOnly
    {
        void ModifyAddress(uint baseAddress, uint address, uint setBits, uint clrBits);
        void WriteAddress(uint baseAddress, uint address, uint value);
    }
}
