namespace EvoInterfaceControl
{
    public interface ISensorRegisterAccess
    {
        ushort MinAddress { get; }
        ushort MaxAddress { get; }
        ushort AddressStep { get; } // 1 for 8-16 EVO or 2 for 22 EVO; this interface should really be for a single register which is obviously 16 bits (on 8 & 16 EVO).

        ushort Read(ushort address);
        void Write(ushort address, ushort value);
    }
}
