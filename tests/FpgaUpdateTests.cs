/*
 * Tests listing, programming and checking the carrier FPGA image of modules whose bit-file folder
 * is a temporary directory. One Hardware fixture is shared by the class's tests. It holds that
 * folder, a MockSession and one unsimulated module that is created on first use, so flash contents
 * carry over between tests. To keep tests independent, each test resets the update options through
 * Module and writes its bit file with its own seed. Programming is checked by reading the carrier
 * flash back in file order, and by the error-log entries and register values it leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx;
using Keysight.ModularInstruments.Core.Breckenridge.Registers;
using Keysight.ModularInstruments.Core.Flash;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using Xunit;

namespace Breckenridge.Tests
{
    /// <summary>The carrier FPGA's versions and update, and the power-on test's checks of them.</summary>
    public class FpgaUpdateTests : IClassFixture<FpgaUpdateTests.Hardware>
    {
        /// <summary>
        /// Offset of the register checked after programming, and the value placed in it beforehand,
        /// which has only bit 31 set.
        /// </summary>
        private const int FlashImage = 0x3E0, FactoryImage = unchecked((int)0x80000000);

        /// <summary>A driver's module with its own FPGA folder.</summary>
        private class FolderModule : M9xxxxModule
        {
            private readonly string mFolder;

            /// <summary>
            /// The simulate string goes into the module's options: "0" for the shared fixture
            /// module and "1" for the listing test's own module.
            /// </summary>
            public FolderModule(MockSession session, string folder, string simulate)
                : base(new CoreApiSession(), "PXI0::5-0.0::INSTR", (int)ModuleNameDeviceID.M9xxxx, session, new SessionRegDriver(session),
                    new Dictionary<string, string> { { "Simulate", simulate } })
            {
                mFolder = folder;
            }

            /// <summary>
            /// Redirects the module's bit-file search to the test folder.
            /// </summary>
            protected override string GetFpgaFileLocation()
            {
                return mFolder;
            }
        }

        /// <summary>A temporary FPGA folder and one module opened on it without simulation (its carrier waits 3 s).</summary>
        public class Hardware : IDisposable
        {
            /// <summary>
            /// Both the folder and the session live as long as the fixture, so files and simulated
            /// flash are shared by every test in the class.
            /// </summary>
            public readonly string Folder = Directory.CreateTempSubdirectory("fpga").FullName;
            public readonly MockSession Session = TestModule.Session();
            private M9xxxxModule mModule;

            /// <summary>The module with the named options on and the other update options off.</summary>
            public M9xxxxModule Module(string option = null)
            {
                // Created and initialized only once, because opening it without simulation makes
                // its carrier wait 3 s.
                if (mModule == null)
                {
                    mModule = new FolderModule(Session, Folder, "0");
                    mModule.Initialize();
                }
                foreach (var name in new[] { "IgnoreBoardTypeVersion", "BypassAllFpgaProgrammingChecks", "AllowFactoryImageWrite", "DualBoot.WriteHeader" })
                {
                    // Every call rewrites all four options, so an option turned on by one test
                    // does not leak into the next test.
                    mModule.SetValue(name, name == option ? "1" : "0");
                }
                return mModule;
            }

            /// <summary>The first bytes of the carrier flash in file order (the carrier swaps the bytes of each 32-bit word).</summary>
            public byte[] Flash(int length)
            {
                var flash = new FlashReader(mModule.GetBoard(CoreBoardIndex.Carrier).Flash, 0, 1, 0).Read(0, (uint)length);
                // Undoes the carrier's swap within each 32-bit word with i ^ 3: result byte 0
                // comes from flash byte 3, byte 1 from 2, and byte 4 from 7.
                return Enumerable.Range(0, length).Select(i => flash[i ^ 3]).ToArray();
            }

            public byte[] BitFile(string name, int length, int seed)
            {
                // Byte i is (i*7 + seed) mod 256. Giving each test a different seed ensures a
                // match cannot come from an image left in the shared flash by an earlier test.
                var data = Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();
                File.WriteAllBytes(Path.Combine(Folder, name), data);
                return data;
            }

            public void Dispose()
            {
                // The module is disposed before the folder is deleted. The module may be null if
                // no test asked for it.
                mModule?.Dispose();
                Directory.Delete(Folder, true);
            }
        }

        private readonly Hardware mHw;

        public FpgaUpdateTests(Hardware hardware)
        {
            mHw = hardware;
        }

        [Fact]
        public void SimulatedModuleListsCompatibleBitFilesAndProgramsAtOnce()
        {
            // A separate subfolder keeps these listing names apart from the bit files that other
            // tests put in the shared folder.
            var folder = Directory.CreateDirectory(Path.Combine(mHw.Folder, "list")).FullName;
            foreach (var name in new[] { "M9xxxx_C03_0.2.1.0.bit", "M9xxxx_C03_0.3.0.a.bit", "M9xxxx_C03_1.0.0.0.bit", "M9xxxx_C02_0.1.0.0.bit",
                "M9xxxx_C03_0.1.0.bit", "M9xxxx_C03_0.1.0.0.rbf", "M9306A_C03_0.1.0.0.bit" })
            {
                mHw.BitFile(Path.Combine("list", name), 8, 0);
            }
            var module = new FolderModule(TestModule.Session(versionSlot: 0x02100305), folder, "1");
            module.Initialize();

            Assert.Equal(new[] { "0.2.1.0", "0.3.0.A" }, module.GetAvailableFpgaVersions(0).Split(',').OrderBy(v => v));
            // A simulated module reports completion at once, and the carrier flash stays erased at
            // 0xFF.
            Assert.Equal(FpgaUpdateStatusEnum.CompleteCarrier, module.ProgramFpga(0, 0, "0.2.1.0", false, true));
            Assert.All(new FlashReader(module.GetBoard(CoreBoardIndex.Carrier).Flash, 0, 1, 0).Read(0, 8), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void AListedVersionWithLowerCaseHexInItsFileNameIsProgrammed()
        {
            var module = mHw.Module();
            var data = mHw.BitFile("M9xxxx_C03_0.4.c.1.bit", 64, 3);

            Assert.Contains("0.4.C.1", module.GetAvailableFpgaVersions(0).Split(','));
            Assert.Equal(FpgaUpdateStatusEnum.CompleteCarrier, module.ProgramFpga(0, 0, "0.4.C.1", false, true));
            Assert.Equal(data, mHw.Flash(data.Length));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ProgramFpgaWritesTheBitFileIntoTheCarrierFlash(bool allowFactoryImage)
        {
            var module = mHw.Module(allowFactoryImage ? "AllowFactoryImageWrite" : null);
            // The image is just past 0x10000 bytes, so the write crosses into a second
            // 0x10000-byte span.
            var data = mHw.BitFile("M9xxxx_C03_0.2.1.0.bit", 0x10008, allowFactoryImage ? 1 : 2);
            mHw.Session[FlashImage] = FactoryImage;
            int errors = module.ErrorLog.Items.Count;

            // With these flags the call returns InProgress, and the session is not left locked
            // while the update runs in the background.
            Assert.Equal(FpgaUpdateStatusEnum.InProgress, module.ProgramFpga(0, 0, "0.2.1.0", true, false));
            Assert.False(mHw.Session.IsSessionLocked);
            // Waits up to 5000 ms. The outputs report the final status text and a progress of 100.
            Assert.Equal(FpgaUpdateStatusEnum.CompleteCarrier, module.WaitForProgramComplete(0, 0, 5000, out var status, out var progress));

            Assert.Equal("Update complete 100", status + " " + progress);
            Assert.Equal(data, mHw.Flash(data.Length));
            // Without AllowFactoryImageWrite, the register is left at 0 and one error entry is
            // added. With it, the register keeps the preset value and nothing is logged.
            Assert.Equal(allowFactoryImage ? FactoryImage : 0, mHw.Session[FlashImage]);
            Assert.Equal(allowFactoryImage ? 0 : 1, module.ErrorLog.Items.Count - errors);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("IgnoreBoardTypeVersion")]
        [InlineData("BypassAllFpgaProgrammingChecks")]
        public void ProgramFpgaRefusesABitFileForAnotherBoardTypeUnlessChecksAreOff(string option)
        {
            var module = mHw.Module(option);
            // The seed differs in each case, so the refused case's data cannot equal bytes already
            // in flash.
            var data = mHw.BitFile("M9xxxx_C02_0.2.1.0.bit", 64, option?.Length ?? 5);
            var path = Path.Combine(mHw.Folder, "M9xxxx_C02_0.2.1.0.bit");

            if (option == null)
            {
                // A C02 file is refused before anything is written, so the flash does not hold its
                // bytes.
                Assert.Throws<InvalidParameterException>(() => module.ProgramFpga(0, 0, path, false, false));
                Assert.NotEqual(data, mHw.Flash(data.Length));
                return;
            }
            Assert.Equal(FpgaUpdateStatusEnum.CompleteCarrier, module.ProgramFpga(0, 0, path, false, true));
            Assert.Equal(data, mHw.Flash(data.Length));
        }

        [Fact]
        public void ProgramFpgaReportsTheWritersErrorAndWritesOneHeaderBlockWhenAsked()
        {
            var module = mHw.Module();
            // A missing file is still accepted as InProgress. Its FileNotFoundException surfaces
            // from WaitForProgramComplete.
            Assert.Equal(FpgaUpdateStatusEnum.InProgress, module.ProgramFpga(0, 0, Path.Combine(mHw.Folder, "M9xxxx_C03_none.bit"), false, false));
            Assert.Throws<FileNotFoundException>(() => module.WaitForProgramComplete(0, 0, 5000, out _, out _));

            module = mHw.Module("DualBoot.WriteHeader");
            var path = Path.Combine(mHw.Folder, "M9xxxx_C03_header.bit");
            var header = mHw.BitFile("M9xxxx_C03_header.bit", 256, 6);
            // With DualBoot.WriteHeader a 256-byte file is written and the result is Passed. A
            // file larger than one 0x10000-byte span is refused.
            Assert.Equal(FpgaUpdateStatusEnum.Passed, module.ProgramFpga(0, 0, path, false, true));
            Assert.Equal(header, mHw.Flash(header.Length));
            mHw.BitFile("M9xxxx_C03_header.bit", 0x10004, 7);
            Assert.Throws<InvalidParameterException>(() => module.ProgramFpga(0, 0, path, false, true));
        }

        [Theory]
        [InlineData(0x02100305, "0.2.1.0", false, false, false)]
        [InlineData(0x02100305, "0.3.0.0", true, false, false)]
        [InlineData(0x20000305, "1.0.0.0", false, true, false)]
        [InlineData(0x02100305, "0.0.0.0", false, false, true)]
        public void PowerOnTestLogsVersionProblemsAndTheFailSafeImage(int versionSlot, string minimum, bool below, bool incompatible, bool failSafe)
        {
            var session = TestModule.Session(versionSlot: versionSlot);
            var module = TestModule.Create(session);
            module.Initialize();
            // The minimum version carries the bit-file name prefix ahead of the version digits.
            module.GetBoard(CoreBoardIndex.Carrier).Fpgas[0].MinimumVersion = "M9xxxx_C03_" + minimum;
            // A carrier with a status register: the caller's customization adds it to the common set.
            module.CommonReg.RegArrayCommon = new CommonRegisterSet(module.CommonReg, module, "Status", 0, (version, regs, fields) =>
            {
                CommonRegisterSet.CustomizeForBreckenridgeCarrier(version, regs, fields);
                regs.Add(new RegDef((int)eCommonReg.CarrierStatus, 0x3F0, typeof(CarrierStatusBF)));
                fields.Add(new BitFieldDef(typeof(CarrierStatusBF), (int)CarrierStatusBF.CarrierFailSafeMode, 0));
            }).Registers;
            // Sets bit 0 of the added status register, which is the fail-safe field.
            session[0x3F0] = failSafe ? 1 : 0;
            int errors = module.ErrorLog.Items.Count;

            // Each version or fail-safe problem is expected to be logged, not thrown.
            module.PowerOnTest();

            // Only entries added by PowerOnTest are counted, since the shared module's log already
            // holds earlier entries.
            var added = module.ErrorLog.Items.Skip(errors).Select(item => item.Exception.GetType()).ToList();
            Assert.Equal(below, added.Contains(typeof(FirmwareUpdateRequiredException)));
            Assert.Equal(incompatible, added.Contains(typeof(SoftwareVersionIncompatibilityException)));
            Assert.Equal(failSafe, added.Contains(typeof(InternalApplicationException)));
            // Beyond the expected exception types, no other entries may be added.
            Assert.Equal(new[] { below, incompatible, failSafe }.Count(b => b), added.Count);
        }
    }
}
