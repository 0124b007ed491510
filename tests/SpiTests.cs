/*
 * Checks CoreSpiMaster and SpiAlteraQuartusMaster through an ISpiSession, and the Max1031Api ADC
 * on top of a Core master. A Rig builds the module, a hardware simulation and a master at the
 * Breckenridge base address. Its slave on chip-select mask 2 records every byte in Rig.Sent, so a
 * test can check both what a transfer returns and the exact bytes sent. The select and control
 * words are read through the Rig's base-relative indexer. A master needs Initialize before its
 * session accepts Select.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Breckenridge;
using Keysight.ModularInstruments.Core.Breckenridge.AlteraQuartusSpiMaster;
using Keysight.ModularInstruments.Core.Breckenridge.CoreSpiMaster;
using Keysight.ModularInstruments.Core.Breckenridge.Max1031;
using Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Peripherals;
using Keysight.ModularInstruments.Core.Spi;
using Keysight.ModularInstruments.Core.Utility;
using Xunit;

namespace Breckenridge.Tests
{
    /// <summary>The SPI masters and the MAX1031 driver, built on a module by their caller.</summary>
    public class SpiTests
    {
        /// <summary>A master built on a module's simulated hardware, with a session on chip select 1
        /// (mask 2) where a slave echoes and records each byte it is sent.</summary>
        private sealed class Rig
        {
            public readonly MockSession Session = TestModule.Session();
            public readonly HardwareSimulation Sim;
            public readonly M9xxxxModule Module;
            public readonly List<byte> Sent = new List<byte>();
            public readonly AbstractPeripheral Master;
            public readonly ISpiSession Spi;
            /// <summary>
            /// Base address of the chosen register set; both the indexer and the attached slave use
            /// it.
            /// </summary>
            public readonly int Base;

            /// <summary>
            /// altera picks the Altera Quartus register set and master; otherwise a CoreSpiMaster
            /// is built, whose 6 the Core test later finds at 0x14. Both open session "dev" on mask
            /// 2 and start with an echo slave.
            /// </summary>
            public Rig(bool altera)
            {
                Sim = TestModule.Simulation(Session);
                Module = TestModule.Create(Session);
                if (altera)
                {
                    Base = AlteraQuartusSpiRegisterSet.BaseAddressForBreckenridge;
                    var r = new AlteraQuartusSpiRegisterSet(Module.CommonReg, Module, "Spi", Base);
                    var master = new SpiAlteraQuartusMaster(50, r.ReceiveDataReg, r.TransmitDataReg, r.StatusReg, r.ControlReg, r.SlaveSelectReg);
                    Master = master;
                    Spi = master.CreateSpiSession("dev", 2);
                }
                else
                {
                    Base = CoreSpiMasterRegisterSet.BaseAddressForBreckenridge;
                    var master = new CoreSpiMaster(50, new CoreSpiMasterRegisterSet(Module.CommonReg, Module, "Spi", Base), 6);
                    Master = master;
                    Spi = master.CreateSpiSession("dev", 2);
                }
                Attach(b => b);
            }

            /// <summary>
            /// Wraps the given slave so that each byte it receives is appended to Sent before the
            /// slave's reply is returned.
            /// </summary>
            public void Attach(Func<byte, byte> slave)
            {
                Sim.AttachSpiSlave(Base, 2, b => { Sent.Add(b); return slave(b); });
            }

            /// <summary>
            /// Reads the session word at offset bytes past Base.
            /// </summary>
            public int this[int offset] { get { return Session[Base + offset]; } }
        }

        private static void AssertEchoTransfers(Rig rig)
        {
            Assert.Equal(0x5A, rig.Spi.ReceiveByteWithPrompt(0x5A));
            Assert.Equal(0x1234, rig.Spi.ReceiveWordWithPrompt(0x1234));
            rig.Spi.FirstBit = BitOrder.LsbFirst;
            // LSB first, 0x11223344 goes out low byte first with each byte bit-reversed: 0x44,
            // 0x33, 0x22 and 0x11 become 0x22, 0xCC, 0x44 and 0x88.
            Assert.Equal(0x11223344, rig.Spi.ReceiveIntegerWithPrompt(0x11223344));
            // The prompt 0x03 goes out as 0xC0 twice, and each echoed 0xC0 reads back as 0x03.
            Assert.Equal(new byte[] { 0x03, 0x03 }, rig.Spi.ReceiveBlock(2, 0x03));
            // MSB first as given; LSB first low byte first, each byte's bits reversed.
            Assert.Equal(new byte[] { 0x5A, 0x12, 0x34, 0x22, 0xCC, 0x44, 0x88, 0xC0, 0xC0 }, rig.Sent);
        }

        [Fact]
        public void CoreSpiMasterSelectsAndTransfersThroughItsRegisters()
        {
            var rig = new Rig(false);
            // A stale select word is planted so the test can see Initialize clear it; Initialize
            // also writes the constructor's 6 at 0x14.
            rig.Session[rig.Base + 0x18] = 0xF;
            rig.Master.Initialize(true);
            Assert.Equal(0, rig[0x18]);
            Assert.Equal(6, rig[0x14]);

            // AutoSelect sets mask 2 and bit 13 of 0x10; Deselect clears both, and a plain Select
            // sets only the mask.
            rig.Spi.AutoSelect();
            Assert.Equal(2, rig[0x18]);
            Assert.Equal(1 << 13, rig[0x10] & 1 << 13);
            AssertEchoTransfers(rig);
            rig.Spi.Deselect();
            Assert.Equal(0, rig[0x18]);
            Assert.Equal(0, rig[0x10] & 1 << 13);
            rig.Spi.Select();
            Assert.Equal(2, rig[0x18]);
            Assert.Equal(0, rig[0x10] & 1 << 13);
        }

        [Fact]
        public void AlteraSpiMasterSelectsTransfersAndReportsItsErrorBit()
        {
            var rig = new Rig(true);
            // An error bit planted before Initialize is cleared by it, so ErrorQuery starts false.
            rig.Session[rig.Base + 0x08] = 1 << 3;
            rig.Master.Initialize(true);
            Assert.False(rig.Spi.ErrorQuery());

            // Select sets mask 2 at 0x14 and bit 8 of 0x0C; AutoSelect and Deselect both leave bit
            // 8 clear.
            rig.Spi.Select();
            Assert.Equal(2, rig[0x14]);
            Assert.Equal(1 << 8, rig[0x0C] & 1 << 8);
            rig.Spi.AutoSelect();
            Assert.Equal(0, rig[0x0C] & 1 << 8);
            AssertEchoTransfers(rig);
            rig.Spi.Select();
            rig.Spi.Deselect();
            Assert.Equal(0, rig[0x0C] & 1 << 8);

            // Setting bit 3 after initialization makes ErrorQuery report true; an empty receive
            // buffer is refused.
            rig.Session[rig.Base + 0x08] |= 1 << 3;
            Assert.True(rig.Spi.ErrorQuery());
            Assert.Throws<InvalidParameterException>(() => rig.Spi.ReceiveBlock(new byte[0]));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SessionRefusesUseBeforeInitializeAndAReceiveWithoutAWriteAndTimesOutOnAHungMaster(bool altera)
        {
            var rig = new Rig(altera);
            // Same rules for both masters: Select before Initialize throws, a ReceiveByte with no
            // prior write throws, and a prompted receive on a hung master times out.
            Assert.Throws<InternalApplicationException>(() => rig.Spi.Select());
            rig.Master.Initialize(true);
            rig.Spi.Select();
            Assert.Throws<HardwareResourceException>(() => rig.Spi.ReceiveByte());
            rig.Sim.SpiMasterHung = true;
            Assert.Throws<HardwareTimeoutException>(() => rig.Spi.ReceiveByteWithPrompt(1));
        }

        [Fact]
        public void AlteraTimedReceiverReadyStandsInForTheHardwareBit()
        {
            var rig = new Rig(true);
            rig.Master.Initialize(true);
            rig.Spi.Select();
            // With the master hung and ReceiverReadyTime at 0.02 s, each byte waits that long in
            // place of the ready bit, so two bytes take at least 0.04 s and no timeout is raised.
            rig.Sim.SpiMasterHung = true;
            ((AlteraQuartusSpiSession)rig.Spi).ReceiverReadyTime = 0.02;
            var watch = Stopwatch.StartNew();
            rig.Spi.ReceiveBlock(new byte[2]);
            Assert.True(watch.Elapsed.TotalSeconds >= 0.04);
        }

        /// <summary>
        /// Builds a Core rig, initializes it, attaches a SimulatedMax1031 as slave, writes the
        /// register set's initial values and initializes the ADC, so rig.Sent already holds the
        /// setup bytes when the helper returns.
        /// </summary>
        private static Max1031Api Adc(out Rig rig, out SimulatedMax1031 chip)
        {
            rig = new Rig(false);
            rig.Master.Initialize(true);
            chip = new SimulatedMax1031();
            rig.Attach(chip.Exchange);
            var registers = new Max1031RegisterSet(rig.Module, rig.Module.CommonReg, "Adc", new object[] { rig.Spi });
            registers.SetInitialValues();
            var adc = new Max1031Api(registers, rig.Spi);
            adc.Initialize(true);
            return adc;
        }

        [Fact]
        public void Max1031ReadsTheChipsVoltagesAndTemperature()
        {
            var adc = Adc(out var rig, out var chip);
            // Reset, out of reset, setup loading the bipolar then the unipolar mode byte, averaging.
            Assert.Equal(new byte[] { 0x18, 0x10, 0x6B, 0x00, 0x6A, 0x00, 0x20 }, rig.Sent);

            chip.Voltages[11] = 1.7;
            chip.Voltages[3] = 0.3;
            chip.Temperature = -12.375;
            // Readings must fall within 2.5 / 1024 V either side of the chip's value.
            Assert.InRange(adc.ReadVoltage(11), 1.7 - 2.5 / 1024, 1.7 + 2.5 / 1024);
            Assert.Equal(-12.375, adc.ReadTemperature());
            // Asking for three samples returns three, each within the same band.
            var samples = adc.ReadVoltage(3, 0.001, 5, 3);
            Assert.Equal(3, samples.Length);
            Assert.All(samples, v => Assert.InRange(v, 0.3 - 2.5 / 1024, 0.3 + 2.5 / 1024));
            Assert.Equal(8, adc.Averaging);
            // Channel 16 returns the chip temperature instead of a voltage, once per requested
            // sample.
            Assert.Equal(new[] { -12.375, -12.375 }, adc.ReadVoltage(16, 0, 1, 2));
            // Test passes and reports the temperature it read.
            Assert.True(adc.Test(out var description));
            Assert.Equal(string.Format("Read temperature = {0}", -12.375), description);
        }

        [Fact]
        public void Max1031AveragingRoundsUpToAStepAndRefusesOutsideOneToSixteen()
        {
            var adc = Adc(out var rig, out _);
            // 13 is rounded up to 16, while 0 and 17 are refused.
            adc.Averaging = 13;
            Assert.Equal(16, adc.Averaging);
            Assert.Throws<Exception>(() => adc.Averaging = 0);
            Assert.Throws<Exception>(() => adc.Averaging = 17);

            // While another user holds the shared master past the lock timeout, nothing is sent.
            var held = new System.Threading.ManualResetEventSlim();
            // Another thread holds the session lock for 200 ms. Setting Averaging gives up with
            // SoftwareTimeoutException before the lock is released and sends no byte; Join comes
            // before the count check so that no late byte can slip in.
            var other = new System.Threading.Thread(() => { rig.Spi.Lock(); held.Set(); System.Threading.Thread.Sleep(200); rig.Spi.Unlock(); });
            other.Start();
            held.Wait();
            int sent = rig.Sent.Count;
            Assert.Throws<SoftwareTimeoutException>(() => adc.Averaging = 4);
            other.Join();
            Assert.Equal(sent, rig.Sent.Count);
        }
    }
}
