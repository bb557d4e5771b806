/*
 * Wraps an I2CControllerSequencer to offer 16-bit register reads, writes, staged writes and
 * set/clear modifications. Registers are addressed either by raw ushort or by the register-address
 * enum, which is cast to ushort. AddressData pairs one address with one value for the batch Write
 * overload. The only state kept is the sequencer reference.
 */
namespace EvoInterfaceControl.AptinaControl
{
    using System.Collections.Generic;

    struct AddressData
    {
        public readonly ushort Address;
        public readonly ushort Data;

        public AddressData(ushort address, ushort data)
        {
            Address = address;
            Data = data;
        }
    }

    class AptinaRegisterAccess : ISensorRegisterAccess
    {
        private readonly I2CControllerSequencer m_i2CControllerSequencer;

        /// <summary>
        /// With a step of 2 between 0x3000 and 0x31FC, the range holds (0x31FC - 0x3000) / 2 + 1 =
        /// 255 addresses. No method here checks addresses against it, so a write to 0x3ED6 goes
        /// straight to the sequencer.
        /// </summary>
        public ushort AddressStep => 2;

        public ushort MaxAddress => 0x31FC;

        public ushort MinAddress => 0x3000;

        public AptinaRegisterAccess(I2CControllerSequencer i2CControllerSequencer)
        {
            m_i2CControllerSequencer = i2CControllerSequencer;
        }

        public void Write(AptinaRegisterAddresses address, ushort data)
        {
            Write((ushort)address, data);
        }

        public void PrepareToWrite(ushort address, ushort data)
        {
            m_i2CControllerSequencer.PrepareToWrite(address, data);
        }

        public void WriteStart(bool blockTillCompletion)
        {
            m_i2CControllerSequencer.WriteStart(blockTillCompletion);
        }

        public void Write(ushort address, ushort data)
        {
            m_i2CControllerSequencer.Write(address, data);
        }

        /// <summary>
        /// The batch overload always passes false as the sequencer's second argument.
        /// </summary>
        public void Write(IReadOnlyList<AddressData> addressesAndValues)
        {
            m_i2CControllerSequencer.Write(addressesAndValues, false);
        }

        public ushort Read(AptinaRegisterAddresses address)
        {
            return Read((ushort)address);
        }

        public ushort Read(ushort address)
        {
            return m_i2CControllerSequencer.Read(address);
        }

        public void Modify(AptinaRegisterAddresses address, ushort setBits, ushort clrBits)
        {
            m_i2CControllerSequencer.Modify((ushort)address, setBits, clrBits);
        }
    }
}
