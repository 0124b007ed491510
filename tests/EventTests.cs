/*
 * Tests module events on an initialized test module. Subscribing a handler or enabling a bit sets
 * that bit in the event-enable register, and unsubscribing or disabling clears it. A bit raised in
 * simulation calls the matching handler and is then cleared from the status register. The tests
 * also check how CommonCoreEvents maps event ids of several enum types to mask bits, which ids it
 * refuses, and how GenerateEvent and StartTimer turn a delay in seconds into a timer count.
 * Handlers may run after the raise returns, so the tests wait on signals bounded by a shared
 * timeout.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Keysight.ModularInstruments.Core;
using Keysight.ModularInstruments.Core.Breckenridge.Events;
using Keysight.ModularInstruments.Core.Breckenridge.Module;
using Keysight.ModularInstruments.Core.Events;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Utility;
using Xunit;

namespace Breckenridge.Tests
{
    /// <summary>The module's events and timers, and CommonCoreEvents on its common registers.</summary>
    public class EventTests
    {
        /// <summary>
        /// Byte offsets of the event status and event enable registers in the MockSession.
        /// </summary>
        private const int EventStatus = 0x464, EventEnable = 0x468;
        /// <summary>
        /// Bounds every wait for a handler or for idle. A handler that never runs fails the test
        /// instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        [Fact]
        public void HandlersAreCalledWhenTheirBitRisesAndNotAfterRemoval()
        {
            var session = TestModule.Session();
            var sim = TestModule.Simulation(session);
            using (var module = TestModule.Create(session))
            {
                module.Initialize();
                var events = (CommonCoreEvents)module.CoreEvents;
                object sender = null;
                int userCalls = 0;
                var user = new ManualResetEventSlim();
                var timer = new ManualResetEventSlim();
                EventHandler onUser = (s, e) => { sender = s; userCalls++; user.Set(); };
                events.UserEvent += onUser;
                events.TimerExpired += (s, e) => timer.Set();
                // Subscribing to UserEvent and TimerExpired enables bits 0x1000 and 0x2000, giving
                // 0x3000.
                Assert.Equal(0x3000, session[EventEnable]);

                sim.RaiseEvent(0x1000);
                Assert.True(user.Wait(Timeout));
                // The handler's sender is the event's configuration, which names the mask and the
                // status field. The status bit is already clear again once the handler has run.
                var configuration = Assert.IsType<CoreEventConfiguration>(sender);
                Assert.Equal(0x1000, configuration.EventMask);
                Assert.Equal("0x00001000 (UserEventStat)", configuration.EventName);
                Assert.Equal(0, session[EventStatus]);

                events.UserEvent -= onUser;
                // Removing the last UserEvent handler clears only its enable bit.
                Assert.Equal(0x2000, session[EventEnable]);
                sim.RaiseEvent(0x3000);
                Assert.True(timer.Wait(Timeout));
                // WaitForIdle lets any pending dispatch finish, so a count of 1 shows the removed
                // handler really missed the second 0x1000.
                Assert.True(events.WaitForIdle(5000));
                Assert.Equal(1, userCalls);

                // Reset disables every event, then enables the subscribed ones again.
                events.EnableEvent(0x1000);
                module.Reset();
                Assert.Equal(0x2000, session[EventEnable]);
            }
        }

        [Fact]
        public void EventRegistersAreWrittenThroughTheSetClearAndStrobeRegisters()
        {
            var session = TestModule.Session();
            using (var module = TestModule.Create(session))
            {
                module.Initialize();
                var events = module.CoreEvents;

                // Only the bits the mask register has fields for are enabled.
                events.EnableEvent(-1);
                Assert.Equal(unchecked((int)0xFC11F007), session[EventEnable]);
                events.DisableEvent(0x1000);
                Assert.Equal(unchecked((int)0xFC11E007), events.EventMask);

                // The status is set directly, then cleared bit by bit: 0x3004 minus 0x1000 leaves
                // 0x2004. Clearing Timer1 removes 0x2000 and leaves 0x4. ModuleEvent.None clears
                // the rest.
                session[EventStatus] = 0x3004;
                events.ClearEvent(0x1000);
                Assert.Equal(0x2004, events.Events);
                module.ClearEvent(ModuleEvent.Timer1);
                Assert.Equal(0x4, session[EventStatus]);
                module.ClearEvent(ModuleEvent.None);
                Assert.Equal(0, session[EventStatus]);
            }
        }

        [Fact]
        public void GetEventMaskMapsKnownIdsRefusesUnknownOnesAndLogsForeignTypes()
        {
            using (var module = TestModule.Create())
            {
                module.Initialize();
                var events = module.CoreEvents;

                Assert.Equal(0x8000, events.GetEventMask(ModuleEvent.Timer3));
                // CarrierEventStat is bit 31, so its mask reads back as int.MinValue.
                Assert.Equal(int.MinValue, events.GetEventMask(CommonEventBF.CarrierEventStat));
                Assert.Equal(0x02000000, events.GetEventMask(CommonCascadeEventBF.Trig4TrnstDetStat));
                // None, an undefined value and CascadeOut are refused. An enum of an unrelated
                // type instead returns 0 and leaves a log entry.
                Assert.Throws<InvalidParameterException>(() => events.GetEventMask(ModuleEvent.None));
                Assert.Throws<InvalidParameterException>(() => events.GetEventMask((CommonEventBF)99));
                Assert.Throws<InvalidParameterException>(() => events.GetEventMask(CommonCascadeEventBF.CascadeOut));

                Assert.Equal(0, events.GetEventMask(DayOfWeek.Monday));
                Assert.Contains(module.ErrorLog.Items, i => i.Message == "Unhandled EventId: Monday");
            }
        }

        [Fact]
        public void ModuleGeneratesEventsAndWritesTimerCounts()
        {
            var session = TestModule.Session();
            using (var module = TestModule.Create(session))
            {
                module.Initialize();
                // A module with the default version slot supports nine events. The older slot
                // below supports six and no Timer2.
                Assert.Equal(9, module.SupportedEvents.Length);

                module.GenerateEvent(ModuleEvent.UserEvent, 0);
                // A user event with no delay sets bit 0x4 in the register at 0x000.
                Assert.Equal(0x4, session[0x000] & 0x4);

                // Delays are counted at 10,000,000 per second: 1.5 s gives 15000000, and 0.25 s
                // gives 2500000.
                module.GenerateEvent(ModuleEvent.Timer2, 1.5);
                Assert.Equal(15000000, session[module.CommonReg.GetRegCommon(eCommonReg.Timer2).Offset]);
                module.GenerateEvent(ModuleEvent.Timer4, 300);
                // 300 s is 3,000,000,000 counts. That is above int.MaxValue but fits in 32 bits
                // unsigned, so the session holds it as a negative int.
                Assert.Equal(unchecked((int)3000000000u), session[module.CommonReg.GetRegCommon(eCommonReg.Timer4).Offset]);
                module.StartTimer(0.25);
                Assert.Equal(2500000, session[module.CommonReg.GetRegCommon(eCommonReg.Timer1).Offset]);
                Assert.Throws<InvalidParameterException>(() => module.StartTimer(-0.1));

                // Each supported event maps to a register bit the events class knows.
                var toBF = typeof(CommonModule).GetMethod("ModuleEventToBF", BindingFlags.NonPublic | BindingFlags.Instance);
                Func<ModuleEvent, Enum> map = e => (Enum)toBF.Invoke(module, new object[] { e });
                Assert.Equal(module.CoreEvents.GetEventMask(ModuleEvent.Timer2), module.CoreEvents.GetEventMask(map(ModuleEvent.Timer2)));
                Assert.Equal(0x1000, module.CoreEvents.GetEventMask(map(ModuleEvent.UserEvent)));
                Assert.Equal(0x20000000, module.CoreEvents.GetEventMask(map(ModuleEvent.PxieStarTriggerBus0)));
                Assert.Equal(CommonCascadeEventBF.CascadeIn2, map(ModuleEvent.CascadeIn2));
                var refused = Assert.Throws<TargetInvocationException>(() => map(ModuleEvent.Trig1TransitionDetected));
                Assert.IsType<InvalidParameterException>(refused.InnerException);
            }

            using (var old = TestModule.Create(TestModule.Session(versionSlot: 0x01000305)))
            {
                old.Initialize();
                Assert.Equal(6, old.SupportedEvents.Length);
                Assert.DoesNotContain(ModuleEvent.Timer2, old.SupportedEvents);
            }
        }

        /// <summary>
        /// UserEvent is refused with a nonzero delay. Timer3 is refused at 429.5 s because 429.5 ×
        /// 10,000,000 = 4,295,000,000, which exceeds the 32-bit unsigned maximum of 4,294,967,295.
        /// CascadeOut is refused even with no delay.
        /// </summary>
        [Theory]
        [InlineData(ModuleEvent.UserEvent, 1.0)]
        [InlineData(ModuleEvent.Timer3, 429.5)]
        [InlineData(ModuleEvent.CascadeOut, 0.0)]
        public void GenerateEventRefusesDelayedUserEventsOutOfRangeDelaysAndUnsupportedEvents(ModuleEvent which, double delay)
        {
            using (var module = TestModule.Create())
            {
                module.Initialize();
                Assert.Throws<InvalidParameterException>(() => module.GenerateEvent(which, delay));
            }
        }
    }
}
