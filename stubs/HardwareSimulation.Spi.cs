// Stand-in for the module's SPI hardware (a device, not rebuilt), a part of HardwareSimulation:
// the CoreSpi master at 0x10000 and the Altera master at 0x10040 in BAR0, and the slaves on
// their chip selects. A transfer completes as soon as the driver starts it:
// - CoreSpi: a write to control/status (+0x10) with GoBusy (bit 8) set sends the low byte of the
//   transmit word (+0x00) to the selected slave, puts the slave's reply in the receive word
//   (+0x00, the same address) and clears GoBusy.
// - Altera: a write to the transmit register (+0x04) sends its low byte, puts the reply in the
//   receive register (+0x00) and raises receiver-ready (bit 5) and shift-register-empty (bit 8)
//   in status (+0x08); other status bits are left as they are.
// Choices: the selected slave is the one on the lowest chip select set in the master's
// slave-select register (+0x18 CoreSpi, +0x14 Altera); with none set nothing answers and the
// reply is 0xFF (MISO idles high); a chip select with no slave attached has an echo slave (it
// answers each byte with the byte itself). SpiMasterHung makes both masters start transfers that
// never finish (GoBusy stays set; receiver-ready and shift-register-empty stay clear).
// SimulatedMax1031 is the ADC slave: it answers each conversion byte with the codes of the
// channel it names (once, whatever the scan and averaging bits: a steady input averages to itself),
// preceded by the temperature when the byte asks for it.
using System;
using System.Collections.Generic;

namespace Keysight.ModularInstruments.Core.Module
{
    public partial class HardwareSimulation
    {
        private const int CoreSpiBase = 0x10000, AlteraSpiBase = 0x10040;
        private const int CoreSpiGoBusy = 1 << 8;
        private const int AlteraReceiverReady = 1 << 5, AlteraShiftRegisterEmpty = 1 << 8;

        private readonly Dictionary<(int, int), Func<byte, byte>> mSpiSlaves = new Dictionary<(int, int), Func<byte, byte>>();

        /// <summary>When set, both SPI masters start transfers and never finish them.</summary>
        public bool SpiMasterHung { get; set; }

        /// <summary>Attaches a slave to a chip select (a one-bit mask) of the master at baseAddress;
        /// the slave is given each byte sent to it and returns the byte it shifts out.</summary>
        public void AttachSpiSlave(int baseAddress, int chipSelect, Func<byte, byte> slave)
        {
            mSpiSlaves[(baseAddress, chipSelect)] = slave;
        }

        private byte SpiExchange(int baseAddress, int slaveSelect, int data)
        {
            int chipSelect = slaveSelect & -slaveSelect;
            if (chipSelect == 0)
            {
                return 0xFF;
            }
            return mSpiSlaves.TryGetValue((baseAddress, chipSelect), out var slave) ? slave((byte)data) : (byte)data;
        }

        partial void OnSpiWrite(int offset, int value)
        {
            if (offset == CoreSpiBase + 0x10 && (value & CoreSpiGoBusy) != 0 && !SpiMasterHung)
            {
                mSession[CoreSpiBase] = SpiExchange(CoreSpiBase, mSession[CoreSpiBase + 0x18], mSession[CoreSpiBase]);
                mSession[offset] = value & ~CoreSpiGoBusy;
            }
            else if (offset == AlteraSpiBase + 0x04)
            {
                int status = mSession[AlteraSpiBase + 0x08] & ~(AlteraReceiverReady | AlteraShiftRegisterEmpty);
                if (!SpiMasterHung)
                {
                    mSession[AlteraSpiBase] = SpiExchange(AlteraSpiBase, mSession[AlteraSpiBase + 0x14], value);
                    status |= AlteraReceiverReady | AlteraShiftRegisterEmpty;
                }
                mSession[AlteraSpiBase + 0x08] = status;
            }
        }
    }

    /// <summary>
    /// A MAX1031 ADC on an SPI chip select. Bytes it decodes: 1ccccsst is a conversion of channel
    /// cccc (t: temperature first); 01xxxxww is setup (ww 2 or 3: the next byte is a mode register);
    /// 0001xxxx is reset (drops unread results). Results are shifted out on the following bytes:
    /// temperature as 12-bit two's complement in 1/8 degree, voltage as a 10-bit code
    /// (V * 1024 / 2.5) shifted left by 2, each in two bytes, high byte first.
    /// </summary>
    public class SimulatedMax1031
    {
        private readonly Queue<byte> mResults = new Queue<byte>();
        private bool mModeRegisterNext;

        /// <summary>Input voltage of each channel, 0..2.5 V.</summary>
        public double[] Voltages { get; } = new double[16];

        /// <summary>Die temperature in degrees.</summary>
        public double Temperature { get; set; }

        public byte Exchange(byte data)
        {
            byte reply = mResults.Count > 0 ? mResults.Dequeue() : (byte)0;
            if (mModeRegisterNext)
            {
                mModeRegisterNext = false;
            }
            else if ((data & 0x80) != 0)
            {
                if ((data & 1) != 0)
                {
                    Enqueue((int)Math.Round(Temperature * 8) & 0xFFF);
                }
                int code = (int)Math.Round(Voltages[(data >> 3) & 0xF] * 1024 / 2.5);
                Enqueue(Math.Max(0, Math.Min(1023, code)) << 2);
            }
            else if ((data & 0xC0) == 0x40)
            {
                mModeRegisterNext = (data & 3) >= 2;
            }
            else if ((data & 0xF0) == 0x10)
            {
                mResults.Clear();
            }
            return reply;
        }

        private void Enqueue(int word)
        {
            mResults.Enqueue((byte)(word >> 8));
            mResults.Enqueue((byte)word);
        }
    }
}
