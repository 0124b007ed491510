/*
 * Drives an M9xxxx module over a session the way its host does: each test opens the session,
 * builds the module through TestModule or the DerivedModule subclass, calls Initialize and then
 * works the apply, register, event, identity or thermal paths. Assertions check both the module's
 * state and the raw words it leaves in the session. Words are planted and read by offset through
 * the session indexer, so a test can set hardware state before Initialize and inspect what the
 * module wrote afterwards. The thermal and board-type cases use DerivedModule, which adds status
 * bits and a raised carrier FPGA minimum through the base class's construction hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Board;
using Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx;
using Keysight.ModularInstruments.Core.Events;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Interfaces;
using Xunit;

namespace Breckenridge.Tests
{
    /// <summary>The module opened, initialized, applied and asked who it is, as its host does.</summary>
    public class ModuleTests
    {
        /// <summary>
        /// Offsets the assertions read through the session indexer. Status at 0x450 carries the
        /// thermal bits DerivedModule adds. LedControl keeps the LED color in bits 1..2, hence the
        /// mask 6 and the shift by one. TriggerRouting is used as a bit mask on the word at 0x000,
        /// not as an offset.
        /// </summary>
        private const int Status = 0x450, LedControl = 0x004, TriggerRouting = 0x10;

        /// <summary>Built as a module with thermal status bits (9, 10) and a higher carrier FPGA minimum would be.</summary>
        private class DerivedModule : M9xxxxModule
        {
            /// <summary>
            /// Masks for status bits 9 and 10, the same positions PostRegCreationInit gives the
            /// ThermalShutdown and ThermalWarning fields; the tests write them straight into the
            /// Status word.
            /// </summary>
            public const int ShutdownBit = 1 << 9, WarningBit = 1 << 10;
            public string CarrierMinimum = "0.0.0.0";

            /// <summary>
            /// Register access goes through a SessionRegDriver on the same session the tests index,
            /// so every register write lands in a word the assertions can read.
            /// </summary>
            public DerivedModule(MockSession session)
                : base(new CoreApiSession(), "PXI0::5-0.0::INSTR", (int)ModuleNameDeviceID.M9xxxx, session, new SessionRegDriver(session),
                    new Dictionary<string, string> { { "Simulate", "1" } })
            {
            }

            /// <summary>
            /// Exposes the protected GeographicAddress so the board-type test can check that it
            /// equals Slot.
            /// </summary>
            public int Address { get { return GeographicAddress; } }
            /// <summary>
            /// Write-only hook into the protected MostRecentTemperature; the thermal test sets a
            /// reading so that BeforeApply no longer sees an unread sensor.
            /// </summary>
            public double LastTemperature { set { MostRecentTemperature = value; } }

            /// <summary>
            /// Adds the ThermalShutdown field (bit 9) to the common Status register before the base
            /// method runs, so the field already exists during base initialization;
            /// ThermalWarningBitField (bit 10) is assigned only after the base call returns.
            /// </summary>
            protected override void PostRegCreationInit(IBitField jtag, IBitField error, Reg32T<CommonPluginFlashCmdBF> cmd, Reg32 flashLock)
            {
                var status = CommonReg.Status.GetReg;
                status.AddField((uint)CommonStatusBF.ThermalShutdown, new BitField(status, "ThermalShutdown", 9, 9));
                base.PostRegCreationInit(jtag, error, cmd, flashLock);
                ThermalWarningBitField = new BitField(status, "ThermalWarning", 10, 10);
            }

            protected override AbstractBoard CreateBoardCarrier()
            {
                var carrier = base.CreateBoardCarrier();
                carrier.Fpgas[0].MinimumVersion = carrier.Fpgas[0].MinimumVersion.Replace("0.0.0.0", CarrierMinimum);
                return carrier;
            }
        }

        [Fact]
        public void InitializeLogsTheCorruptCarrierAndSetsUpTheModule()
        {
            var session = TestModule.Session();
            using (var module = TestModule.Create(session))
            {
                module.Initialize();

                // Initialize completes even though it logs exactly two entries: an
                // UnauthorizedAccessException, and the carrier FPGA's
                // HardwareInitializationException naming slot 5. Afterwards the device ID is set,
                // the LED bits hold Blinking and the trigger routing bit is on.
                var log = module.ErrorLog.Items;
                Assert.Contains(log, i => i.Exception is UnauthorizedAccessException);
                Assert.Contains(log, i => i.Exception is HardwareInitializationException && i.Message.Contains("Update the M9xxxx (slot 5) carrier FPGA"));
                Assert.Equal(2, log.Count);
                Assert.Equal((int)ModuleNameDeviceID.M9xxxx, module.ModuleDeviceID);
                Assert.Equal((int)LedColors.Blinking << 1, session[LedControl] & 6);
                Assert.Equal(TriggerRouting, session[0x000] & TriggerRouting);
            }
        }

        [Theory]
        [InlineData("M9308A", "M9311B", "M9308A", BoardID_PlugIn.s2v2)]
        [InlineData(null, "M9311B", "M9311B", BoardID_PlugIn.UnknownBoards)]
        [InlineData(null, null, "M9xxxx", BoardID_PlugIn.UnknownBoards)]
        public void DeviceIdComesFromFile9ThenTheBackupOption(string file9, string backup, string model, BoardID_PlugIn m9308Board)
        {
            var session = TestModule.Session();
            // The first module writes file 9 and is disposed. The second, built on the same
            // session, reads it back, so the file content lives in the session and not in the
            // module.
            if (file9 != null)
            {
                using (var first = TestModule.Create(session))
                {
                    first.Initialize();
                    first.GetBoard(0).FileSystem.WriteFile(9, file9);
                }
            }
            // The backup option is used only when file 9 is absent. Row 2, with no file and backup
            // M9311B, gives M9311B. Row 3, with neither, gives the default M9xxxx and an empty
            // file 9.
            var options = new Dictionary<string, string> { { "Simulate", "1" }, { "ModelNumberBackup", backup } };
            using (var module = TestModule.Create(session, options))
            {
                module.Initialize();

                Assert.Equal(model, module.ModelNumber);
                Assert.Equal(file9 ?? backup ?? string.Empty, module.GetBoard(0).FileSystem.ReadFileAsString(9));
                // The minimum FPGA version string is built from the model number, so it follows
                // whichever source won.
                Assert.Equal(model + "_C03_0.0.0.0", module.GetMinimumFpgaVersion(0));
                // The M9308 v2 hardware ID maps to s2v2 only when the model is M9308A; the carrier
                // v3 ID maps to s4v1 for every row.
                Assert.Equal(m9308Board, module.ConvertHardwareIDToBoardID((int)M9308_Boards.M9308_v2));
                Assert.Equal(BoardID_PlugIn.s4v1, module.ConvertHardwareIDToBoardID((int)ModuleBoards.CarrierBoard_v3));
            }
        }

        [Theory]
        [InlineData(0x02100305, 1)]
        [InlineData(0x03000305, 0)]
        public void PowerOnTestFlagsAnOldCarrierFpgaOnTheFirstInitializeOnly(int versionSlot, int errors)
        {
            using (var module = new DerivedModule(TestModule.Session(versionSlot: versionSlot)) { CarrierMinimum = "0.3.0.0" })
            {
                module.Initialize();
                module.Initialize();

                Assert.Equal(errors, module.ErrorLog.Items.Count(i => i.Exception is FirmwareUpdateRequiredException));
            }
        }

        [Fact]
        public void ApplyIsRefusedAndAForcedPushWritesEveryImageInOrder()
        {
            var session = TestModule.Session();
            // Not wrapped in using, because the test calls Dispose itself to check that disposal
            // logs nothing.
            var module = TestModule.Create(session);
            module.Initialize();

            // The default module refuses Apply with the same message it logged during Initialize.
            var refused = Assert.Throws<HardwareInitializationException>(() => module.Apply(false));
            Assert.Equal(module.ErrorLog.Items.First(i => i.Exception is HardwareInitializationException).Message, refused.Message);

            var reg = module.CommonReg;
            var command = reg.RegArrayPlugIn[(int)CommonPluginReg.Cmd];
            command.Value32 = 0x5A;
            var writes = TestModule.RecordWrites(session);
            // With forceApply, UpdateRegValues alone touches no hardware; only ApplyRegValuesToHw
            // writes.
            module.UpdateRegValues(true);
            Assert.Empty(writes);
            module.ApplyRegValuesToHw(true);

            // Expected forced write order: every plug-in register, then carrier registers 0 and 1
            // only, then the common array, with null slots skipped. Afterwards 0x5A is at the
            // command offset and nothing is left dirty.
            var order = reg.RegArrayPlugIn.Concat(reg.RegArrayCarrier.Take(2)).Concat(reg.RegArrayCommon);
            Assert.Equal(order.Where(r => r != null).Select(r => r.Offset), writes.Select(w => w.Offset));
            Assert.Equal(0x5A, session[command.Offset]);
            Assert.False(module.AnyRegSettingsDirty);

            int logged = module.ErrorLog.Items.Count;
            module.Dispose();
            Assert.Equal(logged, module.ErrorLog.Items.Count);
        }

        [Fact]
        public void OnlyDirtyRegistersArePushedAndRefreshReadsBack()
        {
            var session = TestModule.Session();
            using (var module = TestModule.Create(session))
            {
                module.Initialize();
                var threshold = module.CommonReg.TrigThreshld1;
                var writes = TestModule.RecordWrites(session);

                threshold.Value = 0x123;
                Assert.True(module.AnyRegSettingsDirty);
                // Only the threshold changed, so its offset 0x020 is the single write.
                module.ApplyRegValuesToHw(false);
                Assert.Equal(new[] { 0x020 }, writes.Select(w => w.Offset));
                Assert.Equal(0x123, session[0x020]);

                // Past the carrier step's registers 0..1, the Carrier group writes it.
                module.CommonReg.RegArrayCarrier[(int)CommonPluginCarrierReg.PxieTriggerOut].Value32 = 0x77;
                module.ApplyRegValuesToHw(false);
                Assert.Equal(new[] { 0x020, 0x414 }, writes.Select(w => w.Offset));
                Assert.Equal(0x77, session[0x414]);
                Assert.False(module.AnyRegSettingsDirty);

                threshold.Value = 0x456;
                // Clearing drops the pending 0x456 without writing it, so the next apply adds
                // nothing and the count stays at two.
                module.ClearDirtyRegSettings();
                Assert.False(module.AnyRegSettingsDirty);
                module.ApplyRegValuesToHw(false);
                Assert.Equal(2, writes.Count);

                // A word changed in the session outside the module reaches the cached register
                // only after RegisterRefresh.
                session[0x020] = 0x789;
                module.RegisterRefresh();
                Assert.Equal(0x789, threshold.Value);
            }
        }

        [Fact]
        public void ResetRearmsOnlySubscribedEvents()
        {
            var session = TestModule.Session();
            using (var module = TestModule.Create(session))
            {
                module.Initialize();
                module.CoreEvents.AddHandler((int)CommonEventBits.UserEventStat, (s, e) => { }, true);
                module.CoreEvents.EnableEvent((int)CommonEventBits.TimerExpiredStat);
                // The word at 0x468 holds both enable bits (0x1000 | 0x2000) after the handler
                // registration and the EnableEvent call; after Reset only 0x1000 is expected to
                // remain.
                Assert.Equal(0x3000, session[0x468]);

                module.Reset();

                Assert.Equal(0x1000, session[0x468]);
            }
        }

        [Fact]
        public void ModuleReportsItsIdentityAndStatus()
        {
            var session = TestModule.Session();
            // The chassis number comes from the session's VISA chassis attribute, which is set
            // before the module is built.
            session.SetSessionAttribute((int)FeatureNIVisaAttribute.Chassis, 3);
            using (var module = TestModule.Create(session))
            {
                module.Initialize();

                Assert.Equal(5, module.Slot);
                Assert.Equal(3, module.Chassis);
                Assert.Equal("M9xxxx - PXI0::5-0.0::INSTR, slot 5, FPGA: 0.2.1.0", module.About(false));
                Assert.Equal("Kernel: " + module.KernelLibraryVersion + "; M9xxxx; PXI0::5-0.0::INSTR; slot 5; Carrier: C03, FPGA 0.2.1.0", module.About(true));
                Assert.Equal("C03, Carrier FPGA 0.2.1.0", module.GetFpgaDescription(0));
                // With no plug-in board and no temperature read yet, PlugInPresent is false and
                // Temperature is NaN.
                Assert.False(module.PlugInPresent);
                Assert.True(double.IsNaN(module.Temperature));
                module.FrontPanelLed(LedColors.On);
                Assert.Equal((int)LedColors.On << 1, session[LedControl] & 6);
            }
        }

        [Theory]
        [InlineData(0x02100F1F, 31, "C02")]
        [InlineData(0x02100909, 9, "C?9?")]
        [InlineData(0x02100001, 1, "C01")]
        public void BoardTypeFollowsTheCarrierBoardVersion(int versionSlot, int slot, string boardType)
        {
            // The low byte of the version word becomes both Slot and the geographic address: 0x1F
            // gives 31 and 0x09 gives 9. The board type in the FPGA description also follows the
            // word, including the "C?9?" form expected for 0x02100909.
            using (var module = new DerivedModule(TestModule.Session(versionSlot: versionSlot)))
            {
                module.Initialize();

                Assert.Equal(slot, module.Slot);
                Assert.Equal(slot, module.Address);
                Assert.Equal(boardType + ", Carrier FPGA 0.2.1.0", module.GetFpgaDescription(0));
            }
        }

        [Fact]
        public void ThermalBitsStopInitializeAndApply()
        {
            var session = TestModule.Session();
            // The shutdown bit is set before construction, so Initialize throws and leaves the
            // trigger routing bit clear.
            session[Status] = DerivedModule.ShutdownBit;
            using (var module = new DerivedModule(session))
            {
                Assert.Throws<ThermalShutdownException>(() => module.Initialize());
                Assert.Equal(0, session[0x000] & TriggerRouting);
                var raised = new List<CoreHardwareEventTypes>();
                // Subscribed only after the failed Initialize, so raised records events from the
                // BeforeApply calls alone.
                module.HardwareEvent += (s, e) => raised.Add(e.EventType);

                // With no temperature reading yet, a set shutdown bit only logs a sensor issue;
                // once LastTemperature holds 85, the same bit throws.
                module.BeforeApply();
                Assert.Contains(module.ErrorLog.Items, i => i.Message.StartsWith("Issue found with temperature sensor"));
                module.LastTemperature = 85;
                Assert.Throws<ThermalShutdownException>(() => module.BeforeApply());
                // The warning bit alone logs a ThermalWarningException without throwing.
                session[Status] = DerivedModule.WarningBit;
                module.BeforeApply();
                Assert.Contains(module.ErrorLog.Items, i => i.Exception is ThermalWarningException);
                session[Status] = DerivedModule.ShutdownBit;
                // With polling disabled through SetValue, the shutdown bit no longer stops
                // BeforeApply.
                module.SetValue("pollingenabled", "0");
                module.BeforeApply();

                // Each condition appears once in the status event set and once among the raised
                // events, shutdown first and then warning.
                Assert.Equal(new[] { CoreStatusEventEnum.ModuleThermalShutdown, CoreStatusEventEnum.ModuleThermalWarning }, ((StatusEvents)module.StatusEvents).Set);
                Assert.Equal(new[] { CoreHardwareEventTypes.Thermal, CoreHardwareEventTypes.Warning }, raised);
            }
        }
    }
}
