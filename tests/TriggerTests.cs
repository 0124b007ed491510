/*
 * Tests that a module whose hardware initialization creates triggers ends up with ten triggers
 * over four hardware resources, and that each trigger's properties land as bit fields in register
 * words. Each test opens the module on a mock session, sets properties, then runs update followed
 * by apply. It then reads the session by register offset. Backplane lines have no hardware of
 * their own: they bind to the two PXI resources while enabled and keep their settings in between.
 */
using System.Collections.Generic;
using Keysight.ModularInstruments.Common.IO;
using Keysight.ModularInstruments.Core.Breckenridge.Module;
using Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Trigger;
using Xunit;

namespace Breckenridge.Tests
{
    /// <summary>The triggers a module with triggers builds on its common registers.</summary>
    public class TriggerTests
    {
        /// <summary>
        /// Trigger clock period of 10 ns passed to CreateTriggers; every duration below is a whole
        /// multiple of it, e.g. 100 periods is 1 us.
        /// </summary>
        private const double Period = 1e-8;

        /// <summary>A module with triggers: builds them while it initializes its hardware.</summary>
        private class TriggerModule : M9xxxxModule
        {
            /// <summary>
            /// The register driver wraps the same mock session, so every register the module writes
            /// can be read back from the session by offset.
            /// </summary>
            public TriggerModule(MockSession session)
                : base(new CoreApiSession(), "PXI0::5-0.0::INSTR", (int)ModuleNameDeviceID.M9xxxx, session,
                    new SessionRegDriver(session), new Dictionary<string, string> { { "Simulate", "1" } })
            {
            }

            /// <summary>
            /// Runs inside Initialize, so Triggers and TriggerResources are only filled after Open
            /// returns.
            /// </summary>
            protected override void ExtendedInitializeHardware()
            {
                CreateTriggers(Period);
            }
        }

        /// <summary>
        /// Hands back the session as well, because the assertions read register words from it, not
        /// from the module.
        /// </summary>
        private static TriggerModule Open(out MockSession session)
        {
            session = TestModule.Session();
            var module = new TriggerModule(session);
            module.Initialize();
            return module;
        }

        /// <summary>
        /// Update turns the trigger's current properties into register values and apply writes
        /// them. A bad source is only refused in the update step, as the last test shows.
        /// </summary>
        private static void Apply(ICoreTrigger trigger)
        {
            trigger.UpdateRegValues(false);
            trigger.ApplyRegValuesToHw(false);
        }

        /// <summary>
        /// For example, Bit(0x20000000, 29) is 1 and Bit(0x20000000, 28) is 0.
        /// </summary>
        private static int Bit(int word, int bit)
        {
            return (word >> bit) & 1;
        }

        [Fact]
        public void CreateTriggersBuildsTenTriggersOnFourResourcesThatTheModuleApplies()
        {
            var module = Open(out var session);

            // Two analog triggers come first, then eight backplane lines ending at PXI_TRIG7.
            Assert.Equal(10, module.Triggers.Length);
            Assert.Equal(new[] { LogicalTrigger.Trig1, LogicalTrigger.Trig2 }, new[] { module.Triggers[0].TriggerId, module.Triggers[1].TriggerId });
            Assert.All(module.Triggers[..2], t => Assert.IsType<AnalogTrigger>(t));
            Assert.All(module.Triggers[2..], t => Assert.IsType<PxiBackplaneTrigger>(t));
            Assert.Equal("PXI_TRIG7", module.Triggers[9].Name);
            Assert.Equal(4, module.TriggerResources.Length);
            // The second resource is the second trigger object itself; only the last two resources
            // are PXI resources for the backplane lines to share.
            Assert.Same(module.Triggers[1], module.TriggerResources[1]);
            Assert.Equal(LogicalTrigger.Trig4, Assert.IsType<PxiTriggerResource>(module.TriggerResources[3]).TriggerId);

            // The resources start reset (every field pending); the module's own update and apply
            // write them: direction Out lands in Term7 (bit 16) and Term6 (bit 24).
            module.UpdateRegValues(false);
            module.ApplyRegValuesToHw(false);
            Assert.Equal(0x01010000, session[0x028]);
        }

        [Fact]
        public void AnalogTriggerEncodesThresholdAndTermination()
        {
            var module = Open(out var session);
            var trigger = module.Triggers[0];

            trigger.ResetProperties();
            Apply(trigger);
            // After a reset, termination bit 29 is set. Low termination clears it.
            Assert.Equal(2253, session[0x020]);
            Assert.Equal(1, Bit(session[0x028], 29));

            trigger.Threshold = -3.5;
            trigger.InputTermination = TriggerTermination.Low;
            Apply(trigger);
            // The two range ends, 614 and 3482, sum to 4096, so they sit symmetrically around
            // 2048.
            Assert.Equal(614, session[0x020]);
            Assert.Equal(0, Bit(session[0x028], 29));
            trigger.Threshold = 3.5;
            Apply(trigger);
            Assert.Equal(3482, session[0x020]);
        }

        [Fact]
        public void CommonCoreTriggerEncodesDurationModePolarityInvertAndSource()
        {
            var module = Open(out var session);
            var trigger = module.Triggers[1];

            // The count field starts at bit 26 and takes at most 63. Past that, the exponent at
            // bit 21 halves the count: 64 periods give count 32 and exponent 1, and 100 give 50
            // and exponent 1.
            foreach (var (periods, count, exponent) in new[] { (63, 63, 0), (64, 32, 1), (100, 50, 1) })
            {
                trigger.Duration = periods * Period;
                Apply(trigger);
                Assert.Equal((count << 26) | (exponent << 21), session[0x030]);
            }

            trigger.Mode = TriggerMode.Level;
            trigger.Polarity = TriggerPolarity.ActiveLow;
            trigger.Invert = true;
            trigger.OutputPortSource = TriggerSource.PxieDstarA;
            Apply(trigger);
            // The duration of 100 periods is kept. Level mode, active low and invert together put
            // 7 at bit 18, and PxieDstarA is written as 6 in the low bits.
            Assert.Equal((50 << 26) | (1 << 21) | (7 << 18) | 6, session[0x030]);
        }

        [Fact]
        public void PxiTriggerResourceWritesDriveEnableAndLine()
        {
            var module = Open(out var session);
            var resource = module.TriggerResources[2];

            resource.OutputDriveEnabled = true;
            resource.PxiTriggerSelect = PxiTrigger.Backplane5;
            Apply(resource);

            Assert.Equal((1 << 11) | (5 << 8), session[0x038]);
        }

        [Fact]
        public void PxiBackplaneTriggerBindsFreeResourcesAndCachesWhileUnbound()
        {
            var module = Open(out var session);
            var line0 = (PxiBackplaneTrigger)module.Triggers[2];
            var line1 = module.Triggers[3];
            var line2 = module.Triggers[4];

            // While unbound, the line stores its settings itself and reports no logical trigger.
            line0.Invert = true;
            line0.Mode = TriggerMode.Level;
            line0.Duration = 64 * Period;
            Assert.True(line0.Invert);
            Assert.Equal(64 * Period, line0.Duration);
            Assert.Equal(PxiTrigger.Backplane0, line0.PxiTriggerSelect);
            Assert.Equal(LogicalTrigger.Undefined, line0.TriggerId);

            // Enabling binds the first free PXI resource and copies the stored settings onto it.
            line0.Enabled = true;
            var resource = module.TriggerResources[2];
            Assert.Same(resource, line0.HardwareTrigger);
            Assert.True(resource.Enabled && resource.Invert);
            Assert.Equal(TriggerMode.Level, resource.Mode);
            Assert.Equal(64 * Period, resource.Duration);
            Assert.Equal(PxiTrigger.Backplane0, resource.PxiTriggerSelect);

            line1.Enabled = true;
            Assert.Equal(PxiTrigger.Backplane1, module.TriggerResources[3].PxiTriggerSelect);
            // Both PXI resources are taken, so the third line is refused and stays disabled.
            Assert.Throws<HardwareResourceException>(() => line2.Enabled = true);
            Assert.False(line2.Enabled);

            // Disabling clears the binding and frees the resource for another line.
            line0.Enabled = false;
            Assert.Null(((PxiTriggerResource)resource).PxiBackplaneBinding);
            line2.Enabled = true;
            Assert.Same(resource, ((PxiBackplaneTrigger)line2).HardwareTrigger);
            module.UpdateRegValues(false);
            module.ApplyRegValuesToHw(false);
            // line2's cached defaults: 1 us = 100 periods (count 50, exponent 1), line 2, drive off.
            Assert.Equal((50 << 26) | (1 << 21) | (2 << 8), session[0x038]);

            // A reset unbinds the line and leaves it disabled, so it can be bound again.
            line2.ResetProperties();
            Assert.False(line2.Enabled);
            line2.Enabled = true;
            Assert.Same(resource, ((PxiBackplaneTrigger)line2).HardwareTrigger);
        }

        [Fact]
        public void TriggersRefuseWhatTheHardwareCannotTake()
        {
            var module = Open(out _);
            var trigger = module.Triggers[0];

            // Thresholds from -3.5 through 3.5 are accepted; a value just outside is refused when
            // set.
            Assert.Throws<InvalidParameterException>(() => trigger.Threshold = 3.51);
            Assert.Throws<InvalidParameterException>(() => trigger.Threshold = -3.51);
            // An undefined source passes the setter but fails when converted to register values.
            trigger.OutputPortSource = (TriggerSource)7;
            Assert.Throws<InternalApplicationException>(() => trigger.UpdateRegValues(false));
            // Trig4 is accepted for a PXI resource, as the fourth resource shows, but Trig5 is
            // refused at construction.
            Assert.Throws<InternalApplicationException>(() => new PxiTriggerResource(LogicalTrigger.Trig5, Period, module));
        }
    }
}
