using System;
using System.Collections.Generic;
using System.Diagnostics;
using EvoInterfaceControl.Utilities;

namespace EvoInterfaceControl.AptinaControl
{
    internal class I2CControllerSequencer
    {
        //Registers
        private const uint GlobalInterruptEnable = 0x1C; //Global Interrupt Enable
        private const uint InterruptStatusRegister = 0x20; //Interrupt Status Register
        private const uint InterruptEnableRegister = 0x28; //Interrupt Enable Register
        private const uint SoftResetRegister = 0x40; //Soft Reset Register
        private const uint ControlRegister = 0x100; //Control Register
        private const uint StatusRegister = 0x104; //Status Register
        private const uint TransmitFifoRegister = 0x108; //Transmit FIFO Register
        private const uint ReceiveFifoRegister = 0x10C; //Receive FIFO Register
        private const uint TransmitFifoOccupancyRegister = 0x114; //Transmit FIFO Occupancy Register
        private const uint ReceiveFifoOccupancyRegister = 0x118; //Receive FIFO Occupancy Register
        private const uint ReceiveFifoProgrammableDepth = 0x120; //Receive FIFO Programmable Depth Register
        private const uint Tsusta = 0x128; //TSUSTA Register
        private const uint Tsusto = 0x12C; //TSUSTO Register
        private const uint Thdsta = 0x130; //THDSTA Register
        private const uint Tsudat = 0x134; //TSUDAT Register
        private const uint Tbuf = 0x138; //TBUF Register
        private const uint Thigh = 0x13C; //THIGH Register
        private const uint Tlow = 0x140; //TLOW Register
        private const uint Thddat = 0x144; //THDDAT Register


        //GIER
        private const uint GlobalInterruptEnableBit = 0x80000000;

        //ISR Bits
        private const uint I2CNotBusy = 0x10; //I2C Register Empty
        private const uint ReceiveFifoFull = 0x08; //Receive FIFO Full
        private const uint TransmitFifoEmpty = 0x04; //Transmit FIFO Empty
        private const uint TransmitEvent = 0x02; //Transmit Data FIFO Full
        private const uint IsrBits = 0xFF;
        private const uint ArbitrationLost = 0x01;

        //Soft Reset
        private const uint ResetKey = 0x0000000A;

        //Control
        private const uint RepeatedStart = 0x20;
        private const uint TransmitAcknowledgeEnable = 0x10;
        private const uint TransmitReceiveModeSelect = 0x08;
        private const uint MasterSlaveModeSelect = 0x04;
        private const uint TransmitFifoReset = 0x02;
        private const uint AxiI2CEnable = 0x01;

        //Status
        private const uint TX_FIFO_Empty = 0x80;
        private const uint RX_FIFO_Empty = 0x40;
        private const uint RX_FIFO_Full = 0x20;
        private const uint TX_FIFO_Full = 0x10;
        private const uint BB = 0x40;

        //TX FIFO Command
        private const uint TxStop = 0x200;
        private const uint TxStart = 0x100;
        private const uint Data = 0xff;

        //RX FIFO Command
        private const uint FifoOccupancy = 0x0F; //Number of bytes to read 

        //A/R0134 I2C address
        private const uint AR0134I2CAddress = 0x20;
        private const uint I2CWriteAddress = 0x00;
        private const uint I2CReadAddress = 0x01;


        private readonly FpgaMemoryZoneAccess m_i2CAccess;

        public I2CControllerSequencer(FpgaMemoryZoneAccess fpgaMemoryAccess)
        {
            m_i2CAccess = fpgaMemoryAccess;
        }

        //Writes all modifications to the i2c
        //------------------------------------
        private readonly object m_lock = new object();

        public void PrepareToWrite(ushort addr, ushort data)
        {
            lock (m_lock)
            {
                UInt32[] txBuffer = new UInt32[5];

                //Reset FIFO
                //FIFO flush bit
                m_i2CAccess.Write(ControlRegister, 0x2);

                //Remove transmit_fifo_reset
                m_i2CAccess.Write(ControlRegister, 0x0);

                //Clear I2C interrupts
                UInt32 interruptStatus = m_i2CAccess.Read(InterruptStatusRegister);
                m_i2CAccess.Write(InterruptStatusRegister, interruptStatus);

                txBuffer[0] = ReceiveFifoProgrammableDepth;
                txBuffer[1] = (uint)((addr & 0xFF00) >> 8);
                txBuffer[2] = (uint)(addr & 0xFF);
                txBuffer[3] = (uint)((data & 0xFF00) >> 8);
                txBuffer[4] = TxStop | (uint)(data & 0xFF);
                //Write to the fifo part
                m_i2CAccess.Write(TransmitFifoRegister, txBuffer[0]);
                m_i2CAccess.Write(TransmitFifoRegister, txBuffer[1]);
                m_i2CAccess.Write(TransmitFifoRegister, txBuffer[2]);
                m_i2CAccess.Write(TransmitFifoRegister, txBuffer[3]);
                m_i2CAccess.Write(TransmitFifoRegister, txBuffer[4]);
                m_i2CAccess.Write(TransmitFifoRegister, 0xFF); //end
            }
        }

        // Write changes to the FPGA and waits for the i2c to do its job
        public void WriteStart(bool blockTillCompletion)
        {
            lock (m_lock)
            {
                //Start
                m_i2CAccess.Write(ControlRegister, 0x1);

                if (blockTillCompletion)
                {
                    //Wait for the data transmission to complete
                    //and check if we have any arbitration error

                    //Wait for 15% of the total required time for the transaction (at least 1 ms)
                    //See if the fifo is already empty. If it is not empty and we haven't waited for the duration of 15% of the
                    //required time, then we keep checking until it empties.

                    var stopwatch = new Stopwatch();
                    stopwatch.Start();
                    var elapsed = stopwatch.Elapsed;
                    var txFifoOccupancy = (int)m_i2CAccess.Read(TransmitFifoOccupancyRegister);
                    var reg = m_i2CAccess.Read(StatusRegister);
                    while (elapsed.TotalMilliseconds < Math.Max(1, 0.15 * txFifoOccupancy))
                    {
                        elapsed = stopwatch.Elapsed;
                        reg = m_i2CAccess.Read(StatusRegister);
                        if ((reg & TX_FIFO_Empty) == TX_FIFO_Empty && elapsed.TotalMilliseconds > 0.12 * txFifoOccupancy) break;
                    }
                    stopwatch.Stop();

                    if ((reg & TX_FIFO_Empty) == 0)
                    {
                        throw new Exception($"[WriteStart] Timed out waiting for TX_FIFO_Empty (2), Status: {reg}");
                    }

                    //Check if data was transmitted correctly via the AXI i2c master    - will give another Empty when clearing
                    uint InterruptStatus = m_i2CAccess.Read(InterruptStatusRegister);
                    if ((InterruptStatus & (ArbitrationLost | TransmitEvent)) != 0)
                    {
                        //Clear I2C interrupts
                        m_i2CAccess.Write(InterruptStatusRegister, InterruptStatus);
                        //Exception
                        throw new Exception($"[WriteStart] Error during transmission. Int Status: {InterruptStatus}");
                    }
                    //Clear I2C interrupts
                    m_i2CAccess.Write(InterruptStatusRegister, InterruptStatus);
                    //Disable TX FIFO
                    m_i2CAccess.Write(ControlRegister, 0x0);
                }
            }
        }


        // Write a modification to the FPGA and waits for the i2c to do its job
        public void Write(ushort addr, ushort data)
        {
            lock (m_lock)
            {
                //Prevents the committed FPGAs from doing a write while the i2c is running
                int txWaitCounter = 0;
                uint reg = m_i2CAccess.Read(StatusRegister);
                while ((reg & TX_FIFO_Empty) == 0)
                {
                    // Wait a little bit
                    SleepUtilities.Sleep(1);
                    reg = m_i2CAccess.Read(StatusRegister);
                    // Fail if we've tried too many times
                    if (txWaitCounter++ > 10)
                    {
                        m_i2CAccess.Write(ControlRegister, 0x2);
                        m_i2CAccess.Write(ControlRegister, 0x0);
                        throw new Exception($"[AptinaI2cWriteBlocking] Timed out waiting for TX_FIFO_Empty, Status: {reg}");
                    }
                }

                //Write the write command to the fifo, and block till completion of the i2c write
                PrepareToWrite(addr, data);
                WriteStart(true);
            }
        }

        // Write a lot of modification to the FPGA and waits for the i2c to do its job
        public void Write(IReadOnlyList<AddressData> addressesAndData, bool blockTillCompletion)
        {
            if (addressesAndData.Count == 0 || addressesAndData.Count > 4)
                throw new ArgumentException("This function is designed for up to 12 register accesses, but has only be tested for 4.");

            lock (m_lock)
            {
                //Prevents the committed FPGAs from doing a write while the i2c is running
                var txWaitCounter = 0;
                uint reg = m_i2CAccess.Read(StatusRegister);
                while ((reg & TX_FIFO_Empty) == 0)
                {
                    // Wait a little bit
                    SleepUtilities.Sleep(1);
                    reg = m_i2CAccess.Read(StatusRegister);
                    // Fail if we've tried too many times
                    if (txWaitCounter++ > 10)
                    {
                        m_i2CAccess.Write(ControlRegister, 0x2);
                        m_i2CAccess.Write(ControlRegister, 0x0);
                        throw new Exception($"[AptinaI2cWriteArray] Timed out waiting for TX_FIFO_Empty, Status: {reg}");
                    }
                }

                //Disable tx fifo
                m_i2CAccess.Write(ControlRegister, 0x2);
                m_i2CAccess.Write(ControlRegister, 0x0);

                //Clear I2C interrupts
                uint interruptStatus = m_i2CAccess.Read(InterruptStatusRegister);
                m_i2CAccess.Write(InterruptStatusRegister, interruptStatus);

                var commands = new uint[6 * addressesAndData.Count];
                var commandIndex = 0;
                for (var i = 0; i < addressesAndData.Count; i++)
                {
                    var register = addressesAndData[i];
                    var addr = register.Address;
                    var data = register.Data;
                    //Write the register to the RX FIFO command section
                    commands[commandIndex++] = ReceiveFifoProgrammableDepth;
                    //Write the memory location
                    commands[commandIndex++] = (uint)((addr & 0xFF00) >> 8);
                    commands[commandIndex++] = (uint)(addr & 0xFF);
                    //Write the data
                    commands[commandIndex++] = (uint)((data & 0xFF00) >> 8);
                    commands[commandIndex++] = (uint)(data & 0xFF);
                    //Make the next data write begin with another StopBit so the fifo stop, and just restart the transaction for the following 
                    if (i != addressesAndData.Count - 1 &&
                        addressesAndData[i + 1].Address == addr + 2)
                    {
                        i++;
                        data = addressesAndData[i].Data;
                        commands[commandIndex++] = (uint)((data & 0xFF00) >> 8);
                        commands[commandIndex++] = (uint)(data & 0xFF);
                    }
                    commands[commandIndex - 1] |= TxStop;
                    //End 
                    commands[commandIndex++] = 0xFF;
                }
                //Write to the fifo part
                for (var i = 0; i < commandIndex; i++) m_i2CAccess.Write(TransmitFifoRegister, commands[i]);

                //Start write, optionally blocking
                WriteStart(blockTillCompletion);
            }
        }

        public ushort Read(ushort addr)
        {
            lock (m_lock)
            {
                //Read from registers bit by bit, prob faster to read register by register instead of one fat 16-bit chunk. But uses more TX_FIFO space
                UInt32[] txBuffer = new UInt32[5];

                //Prevents the committed FPGAs from doing a write while the i2c is running
                var txWaitCounter = 0;
                uint reg = m_i2CAccess.Read(StatusRegister);
                while ((reg & TX_FIFO_Empty) == 0)
                {
                    // Wait a little bit
                    SleepUtilities.Sleep(1);
                    reg = m_i2CAccess.Read(StatusRegister);
                    // Fail if we've tried too many times
                    if (txWaitCounter++ > 10)
                    {
                        m_i2CAccess.Write(ControlRegister, 0x2);
                        m_i2CAccess.Write(ControlRegister, 0x0);
                        throw new Exception($"[AptinaI2cReadBlocking] Timed out waiting for TX_FIFO_Empty, Status: {reg}");
                    }

                }

                if (txWaitCounter > 0)
                {
                    Log.LogDebug($"Read I2C(1) wait: {txWaitCounter}");
                }
                //Reset FIFO
                //FIFO flush bit
                m_i2CAccess.Write(ControlRegister, 0x2);

                //Stop
                m_i2CAccess.Write(ControlRegister, 0x0);

                //Read FIFO should be empty here
                m_i2CAccess.Read(ReceiveFifoRegister);

                //Clear I2C interrupts
                uint interruptStatus = m_i2CAccess.Read(InterruptStatusRegister);
                m_i2CAccess.Write(InterruptStatusRegister, interruptStatus);


                //fill TX FIFO
                txBuffer[0] = ReceiveFifoProgrammableDepth;
                txBuffer[1] = (uint)((addr & 0xFF00) >> 8);
                txBuffer[2] = (uint)(addr & 0xFF);

                //Device read address
                txBuffer[3] = ReceiveFifoProgrammableDepth + 1;
                //Stop i2c transaction
                txBuffer[4] = 0x202;
                //Write to the fifo part (even)
                m_i2CAccess.Write(TransmitFifoRegister, txBuffer[0]);
                m_i2CAccess.Write(TransmitFifoRegister, txBuffer[1]);
                m_i2CAccess.Write(TransmitFifoRegister, txBuffer[2]);
                m_i2CAccess.Write(TransmitFifoRegister, txBuffer[3]);
                m_i2CAccess.Write(TransmitFifoRegister, txBuffer[4]);

                //Start
                m_i2CAccess.Write(ControlRegister, 0x1);

                //Wait for the data transmission to complete
                //and check if we have any arbitration error

                //Wait until for the TX fifo to be empty.
                //Note: it can take some lag after writing to the fpga till the FIFO empty flag is set, this is specially true with
                //this new communiction over the network! Best option would be to trigger the status flags read at the fpga level

                var stopwatch = new Stopwatch();
                stopwatch.Start();
                var elapsed = stopwatch.Elapsed;
                reg = m_i2CAccess.Read(StatusRegister);
                while (elapsed.TotalMilliseconds < 1)
                {
                    elapsed = stopwatch.Elapsed;
                    reg = m_i2CAccess.Read(StatusRegister);
                    if ((reg & TX_FIFO_Empty) == TX_FIFO_Empty && elapsed.TotalMilliseconds > 0.5) break;
                }
                stopwatch.Stop();

                if (elapsed.TotalMilliseconds > 1 && (reg & TX_FIFO_Empty) == 0)
                {
                    throw new Exception($"[AptinaI2cReadBlocking] Timed out waiting for TX_FIFO_Empty (2), Status: {reg}");
                }

                //Check if data was transmitted correctly via the AXI i2c master
                m_i2CAccess.Write(InterruptStatusRegister, TransmitEvent);
                var data = (ushort)((m_i2CAccess.Read(ReceiveFifoRegister) & 0xFF) << 8);
                data |= (ushort)(m_i2CAccess.Read(ReceiveFifoRegister) & 0xFF);

                reg = m_i2CAccess.Read(InterruptStatusRegister);
                if ((reg & ArbitrationLost) != 0)
                {
                    //Exception
                    throw new Exception($"[AptinaI2cReadBlocking] Error during transaction, Status: 0x{reg:X}");
                }

                //Stop
                m_i2CAccess.Write(ControlRegister, 0x0);

                return data;
            }
        }

        public void Modify(ushort addr, ushort setBits, ushort clrBits)
        {
            lock (m_lock)
            {
                var value = Read(addr);
                value = (ushort)(value & ~clrBits);
                value |= setBits;
                Write(addr, value);
            }
        }

        public void Init(int i2CClockKhz, int axiClockKhz)
        {
            //Drive command FIFO off
            //i2c default clock must be of 100 kHz (100) and AXI clock 125.0 Mhz (125000). Still not sure about the negative interrupt edge
            //05 Apr 2020 these timings were optimized for an i2c clock of 400 khz with an axi clock of 99.5 mhz
            if (i2CClockKhz != 400) throw new Exception($"These I2C settings are for 400 kHz only in the i2c! Verify if you can apply them to {i2CClockKhz} kHz");
            m_i2CAccess.Write(ControlRegister, 0x0);

            //Soft reset
            m_i2CAccess.Write(SoftResetRegister, ResetKey);

            //Enable arbitration lost and transmit error interrupts
            m_i2CAccess.Write(InterruptEnableRegister, 0x03);

            //Clock ratio CLK_AXIFULL_<srcFrequency>_400_0/CLK_I2C_400_0
            m_i2CAccess.Write(Tsusta, (uint)((10 * axiClockKhz / 10000) + 1));
            m_i2CAccess.Write(Tsusto, (uint)((10 * axiClockKhz / 10000) + 1));
            m_i2CAccess.Write(Thdsta, (uint)((9 * axiClockKhz / 10000) + 1));
            m_i2CAccess.Write(Tsudat, (uint)((13 * axiClockKhz / 10000) + 1));
            m_i2CAccess.Write(Tbuf, (uint)((16 * axiClockKhz / 10000) + 1));
            m_i2CAccess.Write(Thigh, (uint)((10 * axiClockKhz / 10000) + 1));
            m_i2CAccess.Write(Tlow, (uint)((16 * axiClockKhz / 10000) + 1));
            m_i2CAccess.Write(Thddat, (uint)((3 * axiClockKhz / 10000) + 1));

            //Initial setting for the Receiver FIFO with a default depth value, change and adjust to needs
            m_i2CAccess.Write(ReceiveFifoProgrammableDepth, FifoOccupancy);
        }
    }
}
