/*
 * Tests the ABus layer of a simulated M9xxxx module through TestABus, a minimal ABusBase subclass
 * whose node list comes from an enum. Each test first calls Open, which initializes the module and
 * returns its HardwareSimulation. It then builds a TestABus on that module and, for module-level
 * calls, assigns it to module.ABus first. The simulation supplies the raw samples, and the tests
 * check node listing by category, the scaling of samples into values, refused limits, capture
 * timeouts, and the module's Temperature and string get/set paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.ModularInstruments.Core.ABus;
using Keysight.ModularInstruments.Core.Breckenridge.ABus;
using Keysight.ModularInstruments.Core.Breckenridge.Module.M9xxxx;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Utility;
using Xunit;

namespace Breckenridge.Tests
{
    /// <summary>The ABus and the module's Temperature: a driver's ABusBase subclass handed to a module as its ABus.</summary>
    public class ABusTests
    {
        /// <summary>
        /// Each value is a category offset plus an index. NodeNamesAreListedByCategory expects the
        /// category to follow the offset, so SlugVolts is listed under Slug and TempCarrier and
        /// VRef under Carrier.
        /// </summary>
        internal enum Node
        {
            SlugVolts = ABusBase.ABUS_OFFSET_SLUG_001 + 3,
            Slug1Volts = ABusBase.ABUS_OFFSET_SLUG_002 + 1,
            ExtenderVolts = ABusBase.ABUS_OFFSET_EXTENDER + 2,
            TempCarrier = ABusBase.ABUS_OFFSET_CUSTOM,
            VRef = ABusBase.ABUS_OFFSET_CUSTOM + 5,
        }

        /// <summary>
        /// VRef has the same value as in Node, but there is no TempCarrier. ModuleReachesItsABus
        /// hands the module a bus built from this enum and expects NaN for Temperature plus a "not
        /// found" error log item.
        /// </summary>
        private enum NoTempNode
        {
            VRef = ABusBase.ABUS_OFFSET_CUSTOM + 5,
        }

        /// <summary>A module driver's ABus: carrier nodes only, no slug select register.</summary>
        internal class TestABus : ABusBase
        {
            /// <summary>
            /// This is the node last chosen by SelectNode, and it starts on VRef. mCaptureNode
            /// copies it when a capture starts, so the base reads back the node that was selected
            /// at that moment.
            /// </summary>
            private int mNode = (int)Node.VRef;
            private int mCaptureNode;

            /// <summary>
            /// The 10.0 passed to the base is the factor the tests' expected values multiply raw
            /// counts by: raw * 10.0 / (full-scale counts * averages).
            /// </summary>
            public TestABus(ICoreModule module, Type nodeEnum, ADCType adcType = ADCType.Bipolar16Bit)
                : base(module, null, null, 10.0, adcType)
            {
                CreateAndInitializeNodeInfoArray(nodeEnum, out mNodeInfoArrayCarrier, false);
            }

            /// <summary>
            /// This exposes FindNode so tests can set a node's Offset, Scaling and Convert before
            /// measuring.
            /// </summary>
            public NodeInfo Info(string name) { return FindNode(name); }

            protected override bool CarrierIsSelectingSlugNodes { get { return false; } }
            protected override int NodeAsIntCarrier { get { return mNode; } }
            protected override int GetCurrentCaptureNodeCarrier { get { return mCaptureNode; } }
            protected override void SetCurrentCaptureNodeCarrier() { mCaptureNode = mNode; }

            /// <summary>
            /// Besides storing the node, this raises the CarrierNode pending flag. The change is
            /// then reported as pending, like any other settings change.
            /// </summary>
            protected override void SelectNode(NodeInfo info)
            {
                mNode = info.EnumValue;
                SetPropertyChangePending(PropertyChanged.CarrierNode);
            }
        }

        /// <summary>
        /// The simulation and the module share one session, so samples set on sim are the ones the
        /// module's bus reads. Initialize runs before any bus is built on the module.
        /// </summary>
        private static M9xxxxModule Open(out HardwareSimulation sim)
        {
            var session = TestModule.Session();
            sim = TestModule.Simulation(session);
            var module = TestModule.Create(session);
            module.Initialize();
            return module;
        }

        [Fact]
        public void NodeNamesAreListedByCategory()
        {
            var abus = new TestABus(Open(out _), typeof(Node));

            Assert.Equal("SlugVolts,Slug1Volts,ExtenderVolts,TempCarrier,VRef", abus.GetNodeNames());
            Assert.Equal("TempCarrier,VRef", abus.GetNodeNames(ABusNodeCategory.Carrier));
            Assert.Equal("SlugVolts", abus.GetNodeNames(ABusNodeCategory.Slug));
            Assert.Equal("Slug1Volts", abus.GetNodeNames(ABusNodeCategory.Slug1));
            Assert.Equal("ExtenderVolts", abus.GetNodeNames(ABusNodeCategory.Extender));
        }

        [Theory]
        [InlineData(true, ABusBase.ADCType.Bipolar16Bit, 32767.0)]
        [InlineData(false, ABusBase.ADCType.Unipolar16Bit, 65536.0)]
        public void MeasureScalesTheCapturedSamples(bool polling, ABusBase.ADCType adcType, double fullScaleCounts)
        {
            var module = Open(out var sim);
            var abus = new TestABus(module, typeof(Node), adcType) { EnablePolling = polling };
            module.ABus = abus;
            var vref = abus.Info("VRef");
            vref.Offset = 0.5f;
            vref.Scaling = 2.0f;
            vref.Convert = v => v * 100;
            sim.SetABusSamples((int)Node.VRef, 4000, 1200, 8000);
            var captures = new List<double[]>();
            double min = 0, max = 0, single = double.NaN;
            abus.MultipleSamplesCompleteDelegate = (data, mn, mx, units) => { captures.Add(data); min = mn; max = mx; };
            abus.SingleSampleCompleteDelegate = (result, units) => single = result;

            // The multiple-sample delegate fires twice for this call, with arrays of 2 and then 3
            // values. The second array equals the returned values, and min and max come from that
            // last call.
            double[] values = module.MeasureABus("VRef", 800, 4, 2, 3);

            // Worked example for the bipolar row with raw 4000 and 4 averages: 40000 / 131068 =
            // 0.30518, minus the 0.5 offset gives -0.19482, divided by the 2.0 scaling gives
            // -0.09741, and Convert's * 100 gives -9.741.
            double[] expected = new[] { 4000, 1200, 8000 }.Select(raw => (raw * 10.0 / (fullScaleCounts * 4) - 0.5) / 2.0 * 100).ToArray();
            Assert.All(expected.Zip(values), p => Assert.Equal(p.First, p.Second, 9));
            Assert.Equal(new[] { 2, 3 }, captures.Select(c => c.Length));
            Assert.Equal(values, captures[1]);
            Assert.Equal(expected.Min(), min, 9);
            Assert.Equal(expected.Max(), max, 9);

            // A one-point measurement fires both delegates: single receives the value, and the
            // multiple delegate adds a third capture holding that one value.
            double[] one = abus.Measure("VRef", 800, 4, 0, 1);
            Assert.Equal(expected[0], one[0], 9);
            Assert.Equal(one[0], single);
            Assert.Equal(one, captures[2]);

            // A capture asked for on apply holds the bus, so the reader waits for its result.
            sim.SetABusSamples((int)Node.VRef, 2000);
            abus.StartCaptureOnApply = true;
            abus.ApplyRegValuesToHw(false);
            Assert.Equal((2000 * 10.0 / (fullScaleCounts * 4) - 0.5) / 2.0 * 100, abus.LastSingleSampleResult(out _), 9);
        }

        /// <summary>
        /// Each row steps just outside one setting: period 799, zero averages, or 2049 points. The
        /// values 800 and 2048 also appear in the ABUSLIMITS string checked in
        /// ModuleReachesItsABus.
        /// </summary>
        [Theory]
        [InlineData(799, 1, 1)]
        [InlineData(800, 0, 1)]
        [InlineData(800, 1, 2049)]
        public void SettingsOutsideTheLimitsAreRefused(int period, int averages, int points)
        {
            var abus = new TestABus(Open(out _), typeof(Node));

            Assert.Throws<InvalidParameterException>(() => abus.Measure("VRef", period, averages, 0, points));
        }

        [Theory]
        [InlineData(true, "Time expired polling for 'ABus capture done'")]
        [InlineData(false, "Timeout waiting for ABus capture results.")]
        public void CaptureThatNeverCompletesTimesOut(bool polling, string message)
        {
            var module = Open(out var sim);
            var abus = new TestABus(module, typeof(Node)) { EnablePolling = polling };
            sim.ABusCaptureHangs = true;
            // The poller's 1.5 s must run out before the 2 s wait; a thread pool busy with other
            // tests would start the poller late.
            System.Threading.ThreadPool.SetMinThreads(32, 32);

            // The exception type is written out in full because Core.Utility, imported above, has
            // its own HardwareTimeoutException. Assert.Throws only passes on the exact type.
            var ex = Assert.Throws<Keysight.ModularInstruments.Core.Breckenridge.Utility.HardwareTimeoutException>(() => abus.Measure("VRef", 800, 1, 0, 1));
            // StartsWith is used because the polling and the waiting paths give different message
            // openings, and only that opening is checked.
            Assert.StartsWith(message, ex.Message);
        }

        [Fact]
        public void ModuleReachesItsABus()
        {
            var module = Open(out var sim);
            var abus = new TestABus(module, typeof(Node));
            abus.Info("TempCarrier").Convert = v => v * 100;
            module.ABus = abus;
            sim.SetABusSamples((int)Node.TempCarrier, 3000, 9000);

            // The expected value uses the last sample, 9000, and a divisor of 32767 * 10: 90000 /
            // 327670 = 0.27467, times 100 from Convert gives about 27.47.
            Assert.Equal(9000 * 10.0 / (32767 * 10) * 100, module.Temperature, 9);
            Assert.Equal("200000000,800,65535,2048,32768", module.GetValue("ABUSLIMITS"));
            // SetValue takes a string, and "1" turns polling on for the bus assigned above.
            module.SetValue("ENABLEABUSPOLLING", "1");
            Assert.True(abus.EnablePolling);

            // Swapping in a bus without a TempCarrier node makes Temperature give NaN and log the
            // missing node instead of throwing.
            module.ABus = new TestABus(module, typeof(NoTempNode));
            Assert.True(double.IsNaN(module.Temperature));
            Assert.Contains(module.ErrorLog.Items, i => i.Message == "ABus node 'TempCarrier' not found");
        }
    }
}
