// Stand-in for the instrument framework's event layer (Core.Events): AbstractCoreEvents keeps a
// configuration per event mask; adding a handler enables that event through the derived class's
// EnableEvent, and an event poller calls the handlers (sender = their CoreEventConfiguration)
// when the hardware raises one of their bits under the interrupt mask, then clears it.
// Choices: CommonEventBits are the masks of CommonCoreEvents.GetEventMask (Trig4 is bit 20, the
// map's unnamed event field 14); AddHandler(Enum) uses the enum's value as the mask; the poller
// runs every millisecond while any handler is subscribed and calls handlers under the lock that
// RemoveHandler takes; an event left without handlers is disabled; DisableAllEvents clears the
// whole mask and keeps the subscriptions for EnableSubscribedEvents; WaitForIdle waits for a poll
// in progress to finish.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Keysight.ModularInstruments.Core.Utility;

namespace Keysight.ModularInstruments.Core.Events
{
    [Flags]
    public enum CommonEventBits
    {
        SlugBoardCommandCompleteStat = 0x1,
        RcvMeasCompleteStat = 0x2,
        FlashBoardCommandCompleteStat = 0x4,
        UserEventStat = 0x1000,
        TimerExpiredStat = 0x2000,
        Trig1TransitionDetectedStat = 0x4000,
        Trig2TransitionDetectedStat = 0x8000,
        Trig3TransitionDetectedStat = 0x10000,
        Trig4TransitionDetectedStat = 0x100000,
    }

    [Flags]
    public enum CommonCarrierEventBits
    {
        FlashCmdError = 0x1,
        FlashLockedError = 0x2,
        SlugCmdError = 0x4,
    }

    public enum CommonCascadeEventBF
    {
        SlugBrdCmdCmplt,
        FlashBrdCmdCmplt,
        FlashUpdateSuccess,
        RcvMeasCmplt,
        TimerExpired,
        UserEvent,
        Trig1TrnstDet,
        Trig2TrnstDet,
        Trig3TrnstDet,
        Trig4TrnstDet,
        Trig1TrnstDetStat,
        Trig2TrnstDetStat,
        Trig3TrnstDetStat,
        Trig4TrnstDetStat,
        CascadeOut,
        CascadeIn0,
        CascadeIn1,
        CascadeIn2,
        CascadeIn3,
        CascadeSync,
    }

    public enum CoreHardwareEventTypes
    {
        HardwarePollingChanged,
        Thermal,
        Warning,
    }

    public class CoreHardwareEventArgs : EventArgs
    {
        public CoreHardwareEventArgs(CoreHardwareEventTypes eventType, string message, bool state)
        {
            EventType = eventType;
            Message = message;
            State = state;
        }

        public CoreHardwareEventTypes EventType { get; private set; }
        public string Message { get; private set; }
        public bool State { get; private set; }
    }

    public enum CoreStatusEventEnum
    {
        ModuleThermalShutdown,
        ModuleThermalWarning,
    }

    public interface IStatusEvents
    {
        void SetStatusEvent(CoreStatusEventEnum statusEvent);
    }

    /// <summary>Records the status events that were set.</summary>
    public class StatusEvents : IStatusEvents
    {
        private readonly List<CoreStatusEventEnum> mSet = new List<CoreStatusEventEnum>();

        public IList<CoreStatusEventEnum> Set { get { return mSet; } }

        public void SetStatusEvent(CoreStatusEventEnum statusEvent)
        {
            mSet.Add(statusEvent);
        }
    }

    public class CoreEventConfiguration
    {
        public CoreEventConfiguration(int eventMask)
        {
            EventMask = eventMask;
            EventName = string.Format("0x{0:x8}", eventMask);
        }

        public int EventMask { get; private set; }
        public string EventName { get; set; }
        internal EventHandler Handlers;
    }

    public interface ICoreEvents
    {
        int Events { get; }
        int EventMask { get; }
        Type BitfieldType { get; }
        int GetEventMask(Enum eventId);
        ICoreEvents FindOwner(Enum bitfield);
        void EnableEvent(int eventMask);
        void DisableEvent(int eventMask);
        void ClearEvent(int eventMask);
        void AddHandler(int eventMask, EventHandler handler, bool enable);
        void RemoveHandler(int eventMask, EventHandler handler);
        void RemoveHandlerFromLockedConfiguration(int eventMask, EventHandler handler);
        bool WaitForIdle(int timeoutMilliseconds);
        void DisableAllEvents();
        void EnableSubscribedEvents();
    }

    public abstract class AbstractCoreEvents : ICoreEvents, IDisposable
    {
        private readonly Dictionary<int, CoreEventConfiguration> mConfigurations = new Dictionary<int, CoreEventConfiguration>();
        private readonly ManualResetEvent mIdle = new ManualResetEvent(true);
        private System.Threading.Timer mPoller;

        /// <summary>Bits that EnableEvent may set; a derived class sets it to what its hardware has.</summary>
        protected int mEnableOverrideMask;

        public IErrorLog ErrorLog { get; set; } = new ErrorLog();

        public abstract int Events { get; }
        public abstract int EventMask { get; }
        public abstract void EnableEvent(int eventMask);
        public abstract void DisableEvent(int eventMask);
        public abstract void ClearEvent(int eventMask);

        public virtual Type BitfieldType { get { return null; } }

        public virtual int GetEventMask(Enum eventId)
        {
            return Convert.ToInt32(eventId);
        }

        public virtual ICoreEvents FindOwner(Enum bitfield)
        {
            return this;
        }

        public CoreEventConfiguration GetEventConfiguration(int eventMask)
        {
            lock (mConfigurations)
            {
                if (!mConfigurations.TryGetValue(eventMask, out var configuration))
                {
                    configuration = new CoreEventConfiguration(eventMask);
                    mConfigurations[eventMask] = configuration;
                }
                return configuration;
            }
        }

        public void AddHandler(int eventMask, EventHandler handler, bool enable)
        {
            var configuration = GetEventConfiguration(eventMask);
            lock (mConfigurations)
            {
                configuration.Handlers += handler;
                if (mPoller == null)
                {
                    mPoller = new System.Threading.Timer(Poll, null, 1, 1);
                }
            }
            if (enable)
            {
                EnableEvent(eventMask);
            }
        }

        public void AddHandler(Enum eventId, EventHandler handler, bool enable)
        {
            AddHandler(Convert.ToInt32(eventId), handler, enable);
        }

        /// <summary>
        /// Waits for handlers being called to return; once it returns, the handler is not called
        /// again. An event left without handlers is disabled, and the poller stops with the last one.
        /// </summary>
        public void RemoveHandler(int eventMask, EventHandler handler)
        {
            lock (mConfigurations)
            {
                var configuration = GetEventConfiguration(eventMask);
                configuration.Handlers -= handler;
                if (configuration.Handlers == null)
                {
                    DisableEvent(eventMask);
                }
                if (mConfigurations.Values.All(c => c.Handlers == null))
                {
                    StopPoller();
                }
            }
        }

        public void RemoveHandler(Enum eventId, EventHandler handler)
        {
            RemoveHandler(Convert.ToInt32(eventId), handler);
        }

        /// <summary>Called from inside a handler: the poller's lock is already held by this thread.</summary>
        public void RemoveHandlerFromLockedConfiguration(int eventMask, EventHandler handler)
        {
            RemoveHandler(eventMask, handler);
        }

        public bool WaitForIdle(int timeoutMilliseconds)
        {
            return mIdle.WaitOne(timeoutMilliseconds);
        }

        public void DisableAllEvents()
        {
            DisableEvent(-1);
        }

        public void EnableSubscribedEvents()
        {
            List<int> masks;
            lock (mConfigurations)
            {
                masks = mConfigurations.Values.Where(c => c.Handlers != null).Select(c => c.EventMask).ToList();
            }
            foreach (var mask in masks)
            {
                EnableEvent(mask);
            }
        }

        /// <summary>
        /// Calls the handlers of every subscribed event raised under the mask, after clearing the
        /// raised bits. Handlers run under the configurations' lock, so RemoveHandler waits for them.
        /// </summary>
        private void Poll(object state)
        {
            if (!Monitor.TryEnter(mConfigurations))
            {
                return;
            }
            try
            {
                mIdle.Reset();
                if (mPoller == null)
                {
                    return;
                }
                int raised = Events & EventMask;
                if (raised == 0)
                {
                    return;
                }
                foreach (var configuration in mConfigurations.Values.Where(c => c.Handlers != null && (c.EventMask & raised) != 0).ToList())
                {
                    ClearEvent(configuration.EventMask & raised);
                    configuration.Handlers?.Invoke(configuration, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.AddError(ex);
            }
            finally
            {
                mIdle.Set();
                Monitor.Exit(mConfigurations);
            }
        }

        private void StopPoller()
        {
            mPoller?.Dispose();
            mPoller = null;
        }

        public void Dispose()
        {
            lock (mConfigurations)
            {
                StopPoller();
            }
        }
    }
}
