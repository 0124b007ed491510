/*
 * Tests carrier boards built on a test module: their FPGA versions, the flash file tables their
 * file systems use, and switching the plug-in supply off and on. Two kinds of carrier are built,
 * Carrier.CreateCarrier with a flash object passed in and CommonCarrier.CreateCarrier on the
 * module's common registers. Each test makes its own MockSession and module. The power-cycle tests
 * read the supply bit from the session inside the progress callback, so each recorded step shows
 * the supply state at the moment it was reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Board;
using Keysight.ModularInstruments.Core.Breckenridge.Board;
using Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx;
using Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx.Registers;
using Keysight.ModularInstruments.Core.Flash;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Xunit;

namespace Breckenridge.Tests
{
    /// <summary>Carrier boards built on a module, their file systems and plug-in power cycling.</summary>
    public class BoardTests
    {
        /// <summary>A module whose register manager also builds the common carrier registers (0x000..0x028).</summary>
        private class CommonCarrierModule : M9xxxxModule
        {
            /// <summary>
            /// Passes a simulated option set to the base module. The common-carrier case of the
            /// power-cycle theory needs this module: built on a plain test module, a common carrier
            /// refuses to power cycle, as the last test shows.
            /// </summary>
            public CommonCarrierModule(MockSession session)
                : base(new CoreApiSession(), "PXI0::5-0.0::INSTR", (int)ModuleNameDeviceID.M9xxxx, session, new SessionRegDriver(session),
                    new Dictionary<string, string> { { "Simulate", "1" } })
            {
                // Replaces the register manager that the base constructor set up, so the carrier
                // registers exist before CommonCarrier.CreateCarrier looks for them.
                RegManager = new Registers(ModuleName, this);
            }

            private class Registers : M9xxxxReg
            {
                public Registers(string name, ICoreModule module) : base(name, module)
                {
                    // Adds the carrier registers on top of what M9xxxxReg builds for the same
                    // module.
                    CreateCommonCarrierRegisters(module);
                }
            }
        }

        /// <summary>
        /// The geometry arguments are fixed for every carrier here. The optional buffer lets the
        /// flash share the module's common flash buffer, as the first theory passes it; the other
        /// callers leave it null.
        /// </summary>
        private static NumonyxFlash CarrierFlash(Buffer32 buffer = null)
        {
            return new NumonyxFlash(33554432u, 65536u, 512u, 65536u, 0u) { FlashBuffer = buffer };
        }

        /// <summary>
        /// Writes "file &lt;name&gt;" to every table entry and then reads each one back. Because of
        /// the reverse order, the assertion fails if any entry's blocks spill into the next entry's
        /// blocks.
        /// </summary>
        private static void AssertFilesReadBack(INonvolatileFileSystem fileSystem, List<NonvolatileFileInfo> table)
        {
            // Written last to first, so a file that overlaps the next one clears that one's text.
            foreach (var file in Enumerable.Reverse(table))
            {
                fileSystem.WriteFile(file.Id, "file " + file.Name);
            }
            Assert.All(table, file => Assert.Equal("file " + file.Name, fileSystem.ReadFileAsString(file.Id)));
        }

        /// <summary>
        /// With BypassAllFpgaProgrammingChecks "0" the bit file is expected to span 128 blocks, and
        /// with "1" it spans 512.
        /// </summary>
        [Theory]
        [InlineData("0", 128u)]
        [InlineData("1", 512u)]
        public void CarrierBuildsTheBreckenridgeBoardAndTheModuleReadsItsModelNumberFile(string bypassChecks, uint bitFileBlocks)
        {
            var session = TestModule.Session(versionSlot: 0x02100305);
            var module = TestModule.Create(session, new Dictionary<string, string> { { "Simulate", "1" }, { "BypassAllFpgaProgrammingChecks", bypassChecks } });

            // The module's CommonReg.FlashBuf is shared with the carrier flash, so files written
            // through carrier.FileSystem reach the simulated flash that the module reads later.
            var carrier = Carrier.CreateCarrier(module, CarrierFlash(module.CommonReg.FlashBuf), null, "M9xxxx_C03_0.1.0.0");

            Assert.Equal("0.2.1.0", carrier.Fpgas[0].Version);
            Assert.Equal(bitFileBlocks, carrier.FpgaBitFile.Blocks);
            // Construction is expected to leave the low six bits of register 0x014 all set.
            Assert.Equal(0x3F, session[0x014] & 0x3F);
            AssertFilesReadBack(carrier.FileSystem, Carrier.CreateFlashFileInfo());
            // Initialize takes ModelNumber from this backup file, so the file must be written
            // before the module is initialized.
            carrier.FileSystem.WriteFile((int)NonvolatileFileId.ModelNumberBackup, "M9306A");
            module.Initialize();
            Assert.Equal("M9306A", module.ModelNumber);
        }

        [Fact]
        public void CommonCarrierBuildsItsBoardWithFilesAtTheirTableBlocks()
        {
            var module = TestModule.Create();
            module.CommonReg.GetRegCommon(eCommonReg.HardwareVersion).Write32(0x01020300);

            var carrier = CommonCarrier.CreateCarrier(module, null, "1.0.0.0", BoardVersionFormats.FieldVersion);

            Assert.Equal("1.2.0.3", carrier.Fpgas[0].Version);
            AssertFilesReadBack(carrier.FileSystem, CommonCarrier.CreateCarrierFlashFileInfo());
            // Apogee: no licence store, the secure settings take its place.
            var apogee = new FlashFileSystem(carrier.Flash, CommonCarrier.CreateCarrierFlashFileInfo(true));
            // Passing true builds the other table, in which the secure settings occupy the licence
            // store's place. Writing through it and reading back through the carrier's default
            // table proves the two entries share the same blocks.
            apogee.WriteFile((int)FlashNvFileIndex.CarrierSecureSettings, "apogee");
            Assert.Equal("apogee", carrier.FileSystem.ReadFileAsString((int)FlashNvFileIndex.CarrierLicenseStore));
        }

        [Theory]
        [InlineData(false, 0x014, 0x001, false)]
        [InlineData(true, 0x010, 0x400, true)]
        public void PowerCyclePlugInSwitchesTheSupplyOffThenOnInSixSteps(bool commonCarrier, int offset, int supplyBit, bool bitSetIsOff)
        {
            var session = TestModule.Session();
            var carrier = commonCarrier
                ? CommonCarrier.CreateCarrier(new CommonCarrierModule(session), null, "0.0.0.0", BoardVersionFormats.FieldVersion)
                : Carrier.CreateCarrier(TestModule.Create(session), CarrierFlash(), null, "0.0.0.0");
            var steps = new List<string>();

            // Asks for 30 off steps and 30 on steps. The callback records each step as operation,
            // done/total and the supply state. The state is "on" when the bit's set-ness differs
            // from bitSetIsOff. For example, on the common carrier a set bit 0x400 gives true !=
            // true, which is false, so it records "off".
            carrier.PowerCyclePlugIn(30, 30, (op, done, total) =>
                steps.Add(string.Format("{0} {1}/{2} {3}", op, done, total, ((session[offset] & supplyBit) != 0) != bitSetIsOff ? "on" : "off")));

            // Seven reports at steps of 10 out of 60. The supply already reads off at 0/60 and
            // already reads on at 30/60, so each switch happens before the first report of its
            // phase.
            Assert.Equal(new[]
            {
                "Turning Off Slug. 0/60 off", "Turning Off Slug. 10/60 off", "Turning Off Slug. 20/60 off",
                "Turning On Slug. 30/60 on", "Turning On Slug. 40/60 on", "Turning On Slug. 50/60 on", "Turning On Slug. 60/60 on",
            }, steps);
        }

        [Fact]
        public void CommonCarrierWithoutPowerControlRefusesToPowerCycle()
        {
            var carrier = CommonCarrier.CreateCarrier(TestModule.Create(), null, "0.0.0.0", BoardVersionFormats.FieldVersion);

            // With no power control registers the carrier throws a plain Exception before it
            // reports any step, so a null callback is never used.
            var ex = Assert.Throws<Exception>(() => carrier.PowerCyclePlugIn(10, 10, null));

            Assert.StartsWith("You MUST POWER CYCLE THIS MODULE", ex.Message);
        }
    }
}
