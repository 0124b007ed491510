/*
 * Builds CommonRegisterSet and the plug-in, carrier and JTag sets on a TestModule's register map.
 * The tests check where registers and fields sit, which registers a customization delegate or the
 * BAR0 size removes, and what words a field write leaves in the session. Every set is made from
 * the module's CommonReg, so writes through its fields reach the same session the assertions index
 * by offset.
 */
using System;
using Keysight.ModularInstruments.Core.Breckenridge;
using Keysight.ModularInstruments.Core.Breckenridge.Registers;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using Xunit;

namespace Breckenridge.Tests
{
    /// <summary>The register maps, built on a module as their callers build them.</summary>
    public class RegisterMapTests
    {
        /// <summary>
        /// Makes a session with the given BAR0 size and a module on it, then builds a "Test" set at
        /// base 0 with the delegate, handing the session out for word checks.
        /// </summary>
        private static CommonRegisterSet CommonSet(int bar0Size, CommonRegisterSet.CustomizeDefinitionsDelegate customize, out Keysight.ModularInstruments.Common.IO.MockSession session)
        {
            session = TestModule.Session(bar0Size);
            var module = TestModule.Create(session);
            return new CommonRegisterSet(module.CommonReg, module, "Test", 0, customize);
        }

        [Fact]
        public void BreckenridgeSetPlacesFieldsAtTheirOffsetsAndWritesInitialValues()
        {
            var set = CommonSet(0x10000, CommonRegisterSet.CustomizeForBreckenridgeCarrier, out var session);

            Assert.Null(set.PwrCntrl);
            Assert.Equal(0x014, set.PwrCntrlBreck.Offset);
            Assert.NotNull(set.Registers[(int)eCommonReg.Reserved33]);
            var command = set.Registers[(int)eCommonReg.Command];
            Assert.NotNull(command.GetField(9));

            // SetInitialValues is expected to write 0 at 0x474 and all ones (-1) at 0x460.
            set.SetInitialValues();
            Assert.Equal(0, session[0x474]);
            Assert.Equal(-1, session[0x460]);

            // PwrCntrlBreck field 0 is bits 0..5; VersionSlot field 2 is bits 16..23.
            set.PwrCntrlBreck.GetField(0).Write(0x3F);
            Assert.Equal(0x3F, session[0x014]);
            set.Registers[(int)eCommonReg.VersionSlot].GetField(2).Write(0xA5);
            Assert.Equal(0x02A50305, session[0x430]);
            // Field 4 reads back 5, the low byte of the same version word.
            Assert.Equal(5, set.Registers[(int)eCommonReg.VersionSlot].GetField(4).Read());
            // LedControl brightness is bits 0..1, below the show-settings bit 2.
            session[0x008] = 0x5;
            // 0x5 has bits 0 and 2 set; masked to bits 0..1 it leaves 1.
            Assert.Equal(1, set.LedControl.GetField(3).Read());
        }

        [Fact]
        public void CommonCarrierSetDropsBreckenridgeRegistersAndCommandBits()
        {
            var set = CommonSet(0x10000, CommonRegisterSet.CustomizeForCommonCarrier, out _);

            Assert.Null(set.PwrCntrlBreck);
            Assert.NotNull(set.PwrCntrl);
            Assert.Null(set.Registers[(int)eCommonReg.FlashImage]);
            Assert.Null(set.Registers[(int)eCommonReg.Reserved33]);
            var command = set.Registers[(int)eCommonReg.Command];
            // The common-carrier delegate removes these three command bits while bit 6 stays.
            Assert.Null(command.GetField((uint)eCommonCommands.SourceSelClr));
            Assert.Null(command.GetField((uint)eCommonCommands.DigitalClr));
            Assert.Null(command.GetField((uint)eCommonCommands.TempUpdate));
            Assert.NotNull(command.GetField(6));
        }

        [Theory]
        [InlineData(0x8000, false)]
        [InlineData(0x7FFF, true)]
        public void Bar0SizePrunesRegistersOutsideTheWindow(int bar0Size, bool kept)
        {
            // With no delegate, only the BAR0 size prunes. Reserved33 is expected to be absent
            // with a 0x8000 window and present with 0x7FFF, while DacCntrl stays in both cases.
            var set = CommonSet(bar0Size, null, out _);

            Assert.Equal(kept, set.Registers[(int)eCommonReg.Reserved33] != null);
            Assert.NotNull(set.Registers[(int)eCommonReg.DacCntrl]);
        }

        [Fact]
        public void VersionSlotMovedByTheDelegateIsRefused()
        {
            // A delegate that removes VersionSlot makes construction throw, so every customization
            // has to keep that register.
            CommonRegisterSet.CustomizeDefinitionsDelegate remove = (version, regs, fields) =>
                AbstractRegisterSet.RemoveRegisters(regs, new[] { (int)eCommonReg.VersionSlot });

            Assert.Throws<InternalApplicationException>(() => CommonSet(0x10000, remove, out _));
        }

        [Fact]
        public void PluginSetsExposeTheirAccessorsAndDecodeFields()
        {
            var session = TestModule.Session();
            // Words planted before the module is built: 1656 is the word the plug-in FPGA version
            // fields decode, while 1640 and 1644 are read back as slug status and error.
            session[1656] = 0x30012A05;
            session[1640] = 0x11;
            session[1644] = 0x22;
            var module = TestModule.Create(session);
            var reg = module.CommonReg;

            var plugin = new CommonPluginRegisterSet(reg, module, "P", 0);
            Assert.Equal(0x11, plugin.SlugStatus.Value32);
            Assert.Equal(0x22, plugin.SlugError.Value32);
            Assert.Equal(1612, plugin.SlugABusControl.Offset);
            Assert.Equal(1660, plugin.SlugCmd.Offset);
            var version = new Reg32T<CommonPluginFpgaVerBF>(plugin.Registers[(int)CommonPluginReg.PluginFpgaVersion]);
            // The five fields decoded from 0x30012A05, in the order listed.
            Assert.Equal(new[] { 3, 1, 2, 10, 5 }, new[]
            {
                version.Field(CommonPluginFpgaVerBF.REV_VERSION).Value, version.Field(CommonPluginFpgaVerBF.REV_START).Value,
                version.Field(CommonPluginFpgaVerBF.REV_SPINNUM).Value, version.Field(CommonPluginFpgaVerBF.REV_REF_VALUES).Value,
                version.Field(CommonPluginFpgaVerBF.REV_TOP_VALUES).Value,
            });

            var carrier = new CommonPluginCarrierRegisterSet(reg, module, "C", 0);
            Assert.Equal(4, carrier.Control.Offset);
            Assert.Equal(1088, carrier.Error.Offset);
            Assert.Equal(1092, carrier.ErrorMask.Offset);
            Assert.Equal(1012, carrier.SlugFlashCmd.Offset);
            Assert.Equal(1040, carrier.SlugFlashLock.Offset);
            carrier.Control.GetField((uint)CommonPluginCarrierControlBF.CTRLBF_TRIG_LATCH_SEL).Write(3);
            // Writing 3 into the trigger latch select field leaves 6 in Control, so the field
            // starts at bit 1.
            Assert.Equal(6, session[4]);

            var jtag = new CommonJTagRegisterSet(reg, module, "J", 0);
            var config = jtag.Registers[(int)JtagReg.JTagTConfig];
            config.GetField((uint)CommonJtagTCKBF.JTCKBF_ENABLE).Write(1);
            config.GetField((uint)CommonJtagTCKBF.JTCKBF_CLKDIV).Write(0x3FF);
            // Enable is bit 31 and the clock divider takes the low bits, so 1 and 0x3FF combine to
            // 0x800003FF.
            Assert.Equal(unchecked((int)0x800003FF), session[0x5EC]);
            // The JTag set is registered by its set name on the shared map, so a lookup by "J" and
            // register name returns the same instance.
            Assert.Same(config, reg.GetRegister("J", "JTagTConfig"));
        }

        private class PeripheralRegister : AbstractPeripheralRegister
        {
            /// <summary>
            /// A bare peripheral register named "Peripheral" at offset 0x40, with no fields.
            /// </summary>
            public PeripheralRegister(IRegDriver driver) : base("Peripheral", 0x40, null, driver) { }
        }

        [Fact]
        public void PeripheralRegisterRefuses64BitValuesOutsideInt32()
        {
            var session = TestModule.Session();
            var register = new PeripheralRegister(new SessionRegDriver(session));

            // 64-bit values have to fit in an int: 0xFFFFFFFF and int.MinValue - 1 are refused,
            // while -1 round-trips through Value, the session word and Read64.
            Assert.Throws<InvalidParameterException>(() => register.Value64 = 0xFFFFFFFFL);
            Assert.Throws<InvalidParameterException>(() => register.Write64(int.MinValue - 1L));
            register.Value64 = -1;
            Assert.Equal(-1, register.Value);
            register.Write64(-1);
            Assert.Equal(-1, session[0x40]);
            Assert.Equal(-1L, register.Read64());
        }
    }
}
