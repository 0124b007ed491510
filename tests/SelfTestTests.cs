/*
 * Runs the module's SelfTest through a TestManager, and a CommonModuleTest's exhaustive set
 * directly. The modules come from TestModule or from DriverModule, which adds a board info
 * register, an ABus, a file system in a temporary folder and an Apply that writes registers
 * instead of throwing. Open writes the ABus test point file into that folder before building and
 * initializing the module, so each test's configuration text decides which ABus records a run
 * produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core;
using Keysight.ModularInstruments.Core.Breckenridge.InternalTest;
using Keysight.ModularInstruments.Core.Breckenridge.Module;
using Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx;
using Keysight.ModularInstruments.Core.Breckenridge.Registers;
using Keysight.ModularInstruments.Core.FileSystem;
using Keysight.ModularInstruments.Core.InternalTest;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Interfaces;
using Xunit;

namespace Breckenridge.Tests
{
    /// <summary>The module's SelfTest through its test manager, and a driver's CommonModuleTest on a module.</summary>
    public class SelfTestTests : IDisposable
    {
        /// <summary>
        /// Offset of the board info register DriverModule adds; tests plant its ReloadFwImg bit
        /// (bit 0) directly in the session.
        /// </summary>
        private const int BoardInfo = 0x3F4;
        /// <summary>
        /// xUnit creates one class instance per test, so each test gets its own folder, deleted
        /// again by Dispose.
        /// </summary>
        private readonly string mFolder = Directory.CreateTempSubdirectory("abus").FullName;

        /// <summary>A module driver's test: the common steps only.</summary>
        private class ModuleTest : CommonModuleTest
        {
            /// <summary>
            /// Built with no parent and a fixed name; the error log passed in is where the run
            /// looks for errors logged while it runs.
            /// </summary>
            public ModuleTest(IErrorLog errorLog) : base(null, "SelfTestM9xxxx", errorLog) { }
        }

        /// <summary>A driver's module on a carrier with a board info register, with an ABus, its model files
        /// and a working apply; it lists one event more than it can generate.</summary>
        private class DriverModule : M9xxxxModule
        {
            private readonly string mFolder;

            public DriverModule(MockSession session, string folder)
                : base(new CoreApiSession(), "PXI0::5-0.0::INSTR", (int)ModuleNameDeviceID.M9xxxx, session, new SessionRegDriver(session),
                    new Dictionary<string, string> { { "Simulate", "1" } })
            {
                mFolder = folder;
            }

            /// <summary>
            /// After base construction, a separate CommonRegisterSet is built only to define the
            /// board info register at 0x3F4 with a field at bit 0. That one register is put into
            /// the module's common array, and the set itself is not kept.
            /// </summary>
            public override void FinishConstruction()
            {
                base.FinishConstruction();
                // A carrier with a board info register: a common set customized to hold it lends it to the module's map.
                CommonReg.RegArrayCommon[(int)eCommonReg.CommonBoardInfo] = new CommonRegisterSet(CommonReg, this, "Common", 0, (version, regs, fields) =>
                {
                    regs.Add(new RegDef((int)eCommonReg.CommonBoardInfo, BoardInfo, typeof(CommonBoardInfoBF)));
                    fields.Add(new BitFieldDef(typeof(CommonBoardInfoBF), (int)CommonBoardInfoBF.ReloadFwImg, 0));
                }).Registers[(int)eCommonReg.CommonBoardInfo];
                ABus = new ABusTests.TestABus(this, typeof(ABusTests.Node));
                FileSystem = new BasicFileSystem(mFolder, null, null, 0, null);
            }

            /// <summary>
            /// Runs BeforeApply, then UpdateRegValues, then ApplyRegValuesToHw, and skips the base
            /// Apply, which throws its corrupt-FPGA error for the plain module.
            /// </summary>
            public override void Apply(bool forceApply)
            {
                BeforeApply();
                UpdateRegValues(forceApply);
                ApplyRegValuesToHw(forceApply);
            }

            /// <summary>
            /// Appends CascadeIn0 to the base list.
            /// </summary>
            public override ModuleEvent[] SupportedEvents
            {
                get { return base.SupportedEvents.Append(ModuleEvent.CascadeIn0).ToArray(); }
            }
        }

        private DriverModule Open(string configuration, out MockSession session, out HardwareSimulation sim)
        {
            // The file is written into mFolder, the root FinishConstruction gives the module's
            // file system, under the model-based name the test looks up.
            File.WriteAllText(Path.Combine(mFolder, "M9xxxx_AbusTestConfiguration_1.txt"), configuration);
            session = TestModule.Session();
            sim = TestModule.Simulation(session);
            var module = new DriverModule(session, mFolder);
            module.Initialize();
            return module;
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        [Fact]
        public void SelfTestReportsTheTestManagersResult()
        {
            var module = TestModule.Create();
            module.Initialize();
            var manager = new TestManager(module, () => new ModuleTest(module.ErrorLog));
            module.TestManager = manager;

            module.SelfTest(out int code, out string message);

            // SelfTest runs the fast set, which records nothing of its own.
            Assert.Equal((0, "Passed", ""), (code, message, module.SelfTestLog));
            // The manager's saved log starts with the model name.
            Assert.StartsWith("M9xxxx ", manager.SavedLog);
        }

        [Fact]
        public void SelfTestWithoutATestManagerFails()
        {
            var module = TestModule.Create();
            module.Initialize();

            module.SelfTest(out int code, out string message);

            Assert.Equal(((int)ModuleSelfTestErrorCodes.Other, "Selftest failed, TestManager not instantiated."), (code, message));
            Assert.Equal("An exception occurred running module M9xxxx SelfTest: (TestManager has not been instantiated).",
                Assert.IsType<SelfTestFailedException>(module.ErrorLog.Items.Last().Exception).Message);
        }

        [Theory]
        [InlineData("0.2.1.0", 0, 1)]
        [InlineData("0.3.0.0", 1, 0)]
        public void ExhaustiveSetRecordsTheModuleChecks(string minimum, int reloadImage, int versionValue)
        {
            // Lines starting with "#" or "//" produce no record. The other lines split on commas
            // and semicolons into at least five fields: the fourth and fifth are the expected
            // value and tolerance the result is judged by, and an optional sixth becomes the
            // record's description.
            var module = Open("# M9xxxx test points\nVRef,Reference;x;2.5;0.1\n// next\nTempCarrier;Carrier;x;1.0;0.1;Hot\n", out var session, out var sim);
            module.GetBoard(CoreBoardIndex.Carrier).Fpgas[0].MinimumVersion = "M9xxxx_C03_" + minimum;
            session[BoardInfo] = reloadImage;
            sim.SetABusSamples((int)ABusTests.Node.VRef, 0, 0, 0, 0, 8192);
            sim.SetABusSamples((int)ABusTests.Node.TempCarrier, 0, 0, 0, 0, 8192);
            var test = new ModuleTest(module.ErrorLog);

            test.Run(new object[] { module }, "TestSet=Exhaustive");

            Assert.Equal(new[] { "CarrierFPGAVersion", "FPGA Image Location", "SupportedEvents", "VRef", "TempCarrier" }, test.Records.Select(r => r.Name));
            Assert.Equal(new double[] { versionValue, reloadImage, 1 }, test.Records.Take(3).Select(r => r.Value));
            Assert.Equal(new[] { versionValue == 1, reloadImage == 0, true, true, false }, test.Records.Select(r => r.Passed));
            // 8192 * 10 / 32767 ≈ 2.50008 for both nodes, which is inside 2.5 ± 0.1 for VRef and
            // outside 1.0 ± 0.1 for TempCarrier.
            Assert.All(test.Records.Skip(3), r => Assert.Equal(8192 * 10.0 / 32767, r.Value, 9));
            Assert.Equal("Hot", test.Records[4].Description);
        }

        [Fact]
        public void ErrorLoggedDuringTheRunBecomesAFailedRecord()
        {
            // The module itself: every Apply throws its corrupt-FPGA error, so the ABus step never measures.
            var module = TestModule.Create();
            module.Initialize();
            var test = new ModuleTest(module.ErrorLog);

            // Run rethrows the Apply error after recording it.
            var ex = Assert.Throws<HardwareInitializationException>(() => test.Run(new object[] { module }, "TestSet=Exhaustive"));

            var record = test.Records.Last();
            // The error becomes a final ErrorLogError record carrying the exception's message;
            // errors logged after Run returns add no record.
            Assert.Equal(("ErrorLogError", false, ex.Message), (record.Name, record.Passed, record.Description));
            module.ErrorLog.AddError(new Exception("after the run"));
            Assert.Same(record, test.Records.Last());
        }

        [Fact]
        public void TestPointWithFewerThanFiveFieldsIsRefused()
        {
            var module = Open("VRef,Reference;x;2.5\n", out _, out _);

            // "VRef,Reference;x;2.5" splits into four fields, and the message quotes the offending
            // line.
            var ex = Assert.Throws<InvalidParameterException>(() => new ModuleTest(module.ErrorLog).Run(new object[] { module }, "TestSet=Exhaustive"));
            Assert.Equal("Abus test point configuration must contain at least 5 fields. VRef,Reference;x;2.5", ex.Message);
        }
    }
}
