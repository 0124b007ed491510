using Keysight.ModularInstruments.Core.Events;
using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using System;
using System.Reflection;

namespace Keysight.ModularInstruments.Core.Breckenridge.Events
{
    /// <summary>
    /// Breakout core events using common core events
    /// </summary>
    [Obfuscation(Feature = "controlflow=false")]
    public class CommonCoreEvents : AbstractCoreEvents
    {
        /// <summary>
        /// Register that contains the events
        /// </summary>
        protected readonly IRegister mEvents = null;

        /// <summary>
        /// Register that is strobed to clear an event
        /// </summary>
        protected readonly IRegister mEventsClear = null;

        /// <summary>
        /// Register that interrupt mask is written to
        /// </summary>
        protected readonly IRegister mInterruptMask = null;

        /// <summary>
        /// Register that is strobed to enable an event
        /// </summary>
        protected readonly IRegister mInterruptMaskSet = null;

        /// <summary>
        /// Register that is strobed to disable an event
        /// </summary>
        protected readonly IRegister mInterruptMaskClear = null;

        /// <summary>
        /// Carrier core events to subscribe to carrier core errors
        /// </summary>
        /// <remarks>
        /// Errors that are normally in the carrier core events are moved to
        /// the module core events class. This object allows them to re-appear
        /// in the carrier core events class as well.
        /// </remarks>
        protected readonly ICoreEvents mCarrierErrors = null;

        /// <summary>
        /// Slug events to subscribe to
        /// </summary>
        protected readonly ICoreEvents mSlugErrors = null;

        /// <summary>
        /// Carrier cascade events
        /// </summary>
        protected AbstractCoreEvents mCarrierCascade;

        /// <summary>
        /// Module events on the common registers: EventStatus_Breckenridge (0x464) holds the
        /// events, EventStatus_Breckenridge_Enable (0x468) is the interrupt mask that is read and
        /// written to enable, EventStatus_Breckenridge_DriverClr (0x474) disables and
        /// EventStatus_Breckenridge_Clear (0x470) clears events. The carrier errors are the same
        /// family at ErrorStatus (0x47C), ErrorEnable (0x480), ErrorStatusDriverClear (0x48C) and
        /// ErrorStatusClear (0x488).
        /// </summary>
        public CommonCoreEvents(CommonReg commonReg)
            : this(commonReg.GetRegCommon(eCommonReg.EventStatus_Breckenridge), commonReg.GetRegCommon(eCommonReg.EventStatus_Breckenridge_Clear),
                   commonReg.GetRegCommon(eCommonReg.EventStatus_Breckenridge_Enable), commonReg.GetRegCommon(eCommonReg.EventStatus_Breckenridge_DriverClr))
        {
            mCarrierErrors = new CommonCoreEvents(commonReg.GetRegCommon(eCommonReg.ErrorStatus), commonReg.GetRegCommon(eCommonReg.ErrorStatusClear),
                commonReg.GetRegCommon(eCommonReg.ErrorEnable), commonReg.GetRegCommon(eCommonReg.ErrorStatusDriverClear));
            BuildEventNames();
        }

        /// <summary>
        /// Only the bits that the mask register has fields for may be enabled; all bits when it
        /// has none.
        /// </summary>
        private CommonCoreEvents(IRegister events, IRegister eventsClear, IRegister interruptMask, IRegister interruptMaskClear)
        {
            mEvents = events;
            mEventsClear = eventsClear;
            mInterruptMask = interruptMask;
            mInterruptMaskSet = interruptMask;
            mInterruptMaskClear = interruptMaskClear;
            mEnableOverrideMask = (interruptMask.NumBitFields == 0) ? -1 : 0;
            foreach (IBitField field in interruptMask.Fields)
            {
                mEnableOverrideMask |= (field == null) ? 0 : (int)field.Mask;
            }
        }

        /// <summary>
        /// Specify the fully qualified system Bitfield type to use for the Bitfield property.
        /// </summary>
        public override System.Type BitfieldType
        {
            get
            {
                // Uses the bit field type of the events register when one is set, and falls back
                // to CommonEventBF when it is not.
                if (mEvents != null)
                    return mEvents.BFType;
                
                return typeof(CommonEventBF);
            }
        }

        /// <summary>
        /// Enable a specific event. Only call this method via an
        /// overriden version in the associated board level class.
        /// </summary>
        /// <param name="eventMask">The event mask to enable.</param>
        public override void EnableEvent(Int32 eventMask)
        {
            // Only bits allowed by mEnableOverrideMask are enabled; any other requested bits are
            // dropped without notice.
            mInterruptMaskSet.Write32(eventMask & mEnableOverrideMask);
        }

        /// <summary>
        /// Disable a specific event. Only call this method via an
        /// overriden version in the associated board level class.
        /// </summary>
        /// <param name="eventMask">The event mask to disable.</param>
        public override void DisableEvent(Int32 eventMask)
        {
            // Unlike EnableEvent, no override mask is applied, so any bit can be disabled.
            mInterruptMaskClear.Write32(eventMask);
        }

        /// <summary>
        /// Clear a specific event. Only call this method via an
        /// overriden version in the associated board level class.
        /// </summary>
        /// <param name="eventMask">The event mask to clear.</param>
        public override void ClearEvent(Int32 eventMask)
        {
            // Writing a bit to this strobe register clears that event; bits written as 0 are left
            // unchanged.
            mEventsClear.Write32(eventMask);
        }

        /// <summary>
        /// Read the hardware events in raw form
        /// </summary>
        /// <value>The mEvents register</value>
        public override Int32 Events
        {
            // Every read goes to the hardware register and nothing is cached, so two reads may
            // differ.
            get { return mEvents.Read32(); }
        }

        /// <summary>
        /// Read the hardware event mask
        /// </summary>
        /// <value>The mInterruptMask register</value>
        public override Int32 EventMask
        {
            get { return mInterruptMask.Read32(); }
        }

        /// <summary>
        /// Finds specific notification categories such as CoreEvents and CoreCascadeEvents. The type
        /// specified includes these categories along with any enumeration type that does not directly
        /// represent bits in the EventBF enumeration.
        /// </summary>
        /// <remarks>
        /// This is used to determine what core events are expected for a given event notifier categories.
        /// </remarks>
        /// <param name="bitfield">Notification category</param>
        /// <returns>Core events that are expected to contain the event notifier categories.</returns>
        public override ICoreEvents FindOwner(Enum bitfield)
        {
            // Check for view coreCascadeEvents
            if (mCarrierCascade != null && !bitfield.GetType().Name.Equals("EventBF") &&
                    mCarrierCascade.BitfieldType.Name.Contains(bitfield.GetType().Name))
                return mCarrierCascade;
            else
                return base.FindOwner(bitfield);
        }

        /// <summary>
        /// Maps an event type to its event notification category
        /// </summary>
        /// <remarks>
        /// This maps internal event id's to the index of the corresponding event
        /// registration category. This is expected to be overridden by the board-level
        /// implementation of the events class to add additional events. The code
        /// expected to be in the overridden class is:
        /// <code>
        /// public override int GetEventMask(Enum EventId)
        /// {
        ///     if (EventId is MyModuleEvent)
        ///     {
        ///         MyModuleEvent myEvent = (MyModuleEvent)EventId;
        ///         switch (myEvent)
        ///         {
        ///             case MyModuleEvent.MyFirstEvent: return 16;
        ///             default:
        ///                 throw new InvalidParameterException(string.Format("Unhandled EventId: {0}", EventId));
        ///         }
        ///     }
        ///     else
        ///         return base.GetEventMask(EventId);
        /// }
        /// </code>
        /// </remarks>
        /// <param name="EventId">The internal event type to get the event notification category for.</param>
        /// <returns>The index of the EventNotificationMasks table for that event type.</returns>
        public override Int32 GetEventMask(System.Enum EventId)
        {
            Int32 eventMask;
            // If eventId is a ModuleEvent
            if (EventId is ModuleEvent)
            {
                // ModuleEvent values map to bits in the event register. The Timer2 to Timer4 cases
                // use literal bits because they have no named CommonEventBits constant.
                switch ((ModuleEvent)EventId)
                {
                    case ModuleEvent.UserEvent:
                        eventMask = (int)(CommonEventBits.UserEventStat);
                        break;

                    case ModuleEvent.TimerExpired:
                        eventMask = (int)(CommonEventBits.TimerExpiredStat);
                        break;

                    case ModuleEvent.Timer2Expired:
                        // 0x4000 is the same bit that Trig1TransitionDetectedStat uses below, so
                        // these two events share one mask value.
                        eventMask = 0x00004000;
                        break;

                    case ModuleEvent.Timer3Expired:
                        // 0x8000 is shared with Trig2TransitionDetectedStat.
                        eventMask = 0x00008000;
                        break;

                    case ModuleEvent.Timer4Expired:
                        // 0x10000 is shared with Trig3TransitionDetectedStat.
                        eventMask = 0x00010000;
                        break;

                    case ModuleEvent.Trig1TransitionDetected:
                        eventMask = (int)CommonEventBits.Trig1TransitionDetectedStat;
                        break;

                    case ModuleEvent.Trig2TransitionDetected:
                        eventMask = (int)CommonEventBits.Trig2TransitionDetectedStat;
                        break;

                    case ModuleEvent.Trig3TransitionDetected:
                        eventMask = (int)CommonEventBits.Trig3TransitionDetectedStat;
                        break;

                    case ModuleEvent.Trig4TransitionDetected:
                        eventMask = (int)CommonEventBits.Trig4TransitionDetectedStat;
                        break;

                    default:
                        // Any ModuleEvent not listed, such as None, throws; the self test relies
                        // on this exception to skip unlicensed events.
                        throw new InvalidParameterException(string.Format("Unhandled EventId: {0}", EventId));
                }
            }

            // If eventCategory corresponds to a bit in CommonEvent register
            else if (EventId is CommonEventBF)
            {
                switch ((CommonEventBF)EventId)
                {
                    case CommonEventBF.SlugBoardCommandCompleteStat:
                        eventMask = 0x00000001;
                        break;

                    case CommonEventBF.CarrierEventStat:
                        // unchecked is needed because 0x80000000 does not fit in Int32; it becomes
                        // the sign bit (-2147483648).
                        eventMask = unchecked((int)0x80000000);
                        break;

                    case CommonEventBF.FlashBoardCommandCompleteStat:
                        eventMask = 0x00000004;
                        break;

                    case CommonEventBF.FlashUpdateSuccessStat:
                        eventMask = 0x40000000;
                        break;

                    case CommonEventBF.RcvMeasCompleteStat:
                        eventMask = 0x00000002;
                        break;

                    case CommonEventBF.TimerExpiredStat:
                        eventMask = 0x00002000;
                        break;                    

                    case CommonEventBF.UserEventStat:
                        eventMask = 0x00001000;
                        break;

                    case CommonEventBF.Trig1TransitionDetectedStat:
                        eventMask = 0x00004000;
                        break;

                    case CommonEventBF.Trig2TransitionDetectedStat:
                        eventMask = 0x00008000;
                        break;

                    case CommonEventBF.Trig3TransitionDetectedStat:
                        eventMask = 0x00010000;
                        break;

                    case CommonEventBF.Trig1TransitionDetected:
                        eventMask = 0x20000000;
                        break;

                    case CommonEventBF.Trig2TransitionDetected:
                        eventMask = 0x10000000;
                        break;

                    case CommonEventBF.Trig3TransitionDetected:
                        eventMask = 0x08000000;
                        break;

                    case CommonEventBF.Trig4TransitionDetected:
                        eventMask = 0x04000000;
                        break;

                    default:
                        throw new InvalidParameterException(string.Format("Unhandled EventId: {0}", EventId));
                }
            }
            // If eventCategory corresponds to a bit in CommonCascadeEvents register
            else if (EventId is CommonCascadeEventBF)
            {
                // The cascade register has its own bit layout, so the same event has a different
                // mask here than in CommonEventBF.
                switch ((CommonCascadeEventBF)EventId)
                {
                    case CommonCascadeEventBF.SlugBrdCmdCmplt:
                        eventMask = 0x00000001;
                        break;

                    case CommonCascadeEventBF.FlashBrdCmdCmplt:
                        eventMask = 0x00000002;
                        break;

                    case CommonCascadeEventBF.FlashUpdateSuccess:
                        eventMask = 0x00000004;
                        break;

                    case CommonCascadeEventBF.RcvMeasCmplt:
                        eventMask = 0x00000008;
                        break;

                    case CommonCascadeEventBF.TimerExpired:
                        eventMask = 0x00010000;
                        break;

                    case CommonCascadeEventBF.UserEvent:
                        eventMask = 0x00020000;
                        break;

                    case CommonCascadeEventBF.Trig1TrnstDet:
                        eventMask = 0x00040000;
                        break;

                    case CommonCascadeEventBF.Trig2TrnstDet:
                        eventMask = 0x00080000;
                        break;

                    case CommonCascadeEventBF.Trig3TrnstDet:
                        eventMask = 0x00100000;
                        break;

                    case CommonCascadeEventBF.Trig4TrnstDet:
                        eventMask = 0x00200000;
                        break;

                    case CommonCascadeEventBF.Trig1TrnstDetStat:
                        eventMask = 0x00400000;
                        break;

                    case CommonCascadeEventBF.Trig2TrnstDetStat:
                        eventMask = 0x00800000;
                        break;

                    case CommonCascadeEventBF.Trig3TrnstDetStat:
                        eventMask = 0x01000000;
                        break;

                    case CommonCascadeEventBF.Trig4TrnstDetStat:
                        eventMask = 0x02000000;
                        break;

                    default:
                        throw new InvalidParameterException(string.Format("Unhandled EventId: {0}", EventId));
                }
            }
            else
            {
                // Unlike the switch defaults, an unknown enum type is logged rather than thrown,
                // and it gets mask 0, which matches no bit.
                ErrorLog.AddError(new InvalidParameterException(string.Format("Unhandled EventId: {0}", EventId)));
                eventMask = 0;
            }
            return eventMask;
        }
        /// <summary>
        /// Event is fired when an ABus collection is complete.
        /// </summary>
        public virtual event EventHandler ABusCollectionComplete
        {
            // The RcvMeasCompleteStat bit signals that an Abus measurement is complete.
            add { AddHandler((int)(CommonEventBits.RcvMeasCompleteStat), value, true); }
            remove { RemoveHandler((int)(CommonEventBits.RcvMeasCompleteStat), value); }
        }
        /// <summary>
        /// Event is fired when a module command is complete
        /// </summary>
        public virtual event EventHandler FlashCmdComplete
        {
            add { AddHandler((int)(CommonEventBits.FlashBoardCommandCompleteStat), value, true); }
            remove { RemoveHandler((int)(CommonEventBits.FlashBoardCommandCompleteStat), value); }
        }

        /// <summary>
        /// Event is fired when a user event occurs on the module.
        /// </summary>
        public virtual event EventHandler UserEvent
        {
            add { AddHandler((int)(CommonEventBits.UserEventStat), value, true); }
            remove { RemoveHandler((int)(CommonEventBits.UserEventStat), value); }
        }

        /// <summary>
        /// Event is fired when the timer expires on the module.
        /// </summary>
        public virtual event EventHandler TimerExpired
        {
            add { AddHandler((int)(CommonEventBits.TimerExpiredStat), value, true); }
            remove { RemoveHandler((int)(CommonEventBits.TimerExpiredStat), value); }
        }

        /// <summary>
        /// Event is fired when a transition is detected on TRIGGER IN1.
        /// </summary>
        public virtual event EventHandler Trig1TransitionDetected
        {
            add { AddHandler((int)(CommonEventBits.Trig1TransitionDetectedStat), value, true); }
            remove { RemoveHandler((int)(CommonEventBits.Trig1TransitionDetectedStat), value); }
        }
        /// <summary>
        /// Event is fired when a transition is detected on TRIGGER IN2.
        /// </summary>
        public virtual event EventHandler Trig2TransitionDetected
        {
            add { AddHandler((int)(CommonEventBits.Trig2TransitionDetectedStat), value, true); }
            remove { RemoveHandler((int)(CommonEventBits.Trig2TransitionDetectedStat), value); }
        }
        /// <summary>
        /// Event is fired when a transition is detected on TRIGGER IN3.
        /// </summary>
        public virtual event EventHandler Trig3TransitionDetected
        {
            add { AddHandler((int)(CommonEventBits.Trig3TransitionDetectedStat), value, true); }
            remove { RemoveHandler((int)(CommonEventBits.Trig3TransitionDetectedStat), value); }
        }
        /// <summary>
        /// Event is fired when a transition is detected on TRIGGER IN4.
        /// </summary>
        public virtual event EventHandler Trig4TransitionDetected
        {
            add { AddHandler((int)(CommonEventBits.Trig4TransitionDetectedStat), value, true); }
            remove { RemoveHandler((int)(CommonEventBits.Trig4TransitionDetectedStat), value); }
        }
        /// <summary>
        /// Event is fired when a slug flash command is complete
        /// </summary>
        public virtual event EventHandler SlugFlashCmdComplete
        {
            // Calls the base overload that takes the enum directly, not an Int32 mask like the
            // events above.
            add { base.AddHandler(CommonEventBits.SlugBoardCommandCompleteStat, value, true); }
            remove { base.RemoveHandler(CommonEventBits.SlugBoardCommandCompleteStat, value); }
        }
        /// <summary>
        /// Event is fired when an error is added to the slug's error log.
        /// </summary>
        public virtual event EventHandler SlugFlashError
        {
            // Error events live on the carrier core events, so the handler is registered there,
            // not on this object. mCarrierErrors must not be null.
            add { mCarrierErrors.AddHandler((Int32)CommonCarrierEventBits.SlugCmdError, value, true); }
            remove { mCarrierErrors.RemoveHandler((Int32)CommonCarrierEventBits.SlugCmdError, value); }
        }
        /// <summary>
        /// Event is fired when a flash command fails.
        /// </summary>
        public virtual event EventHandler FlashError
        {
            add { mCarrierErrors.AddHandler((Int32)CommonCarrierEventBits.FlashCmdError, value, true); }
            remove { mCarrierErrors.RemoveHandler((Int32)CommonCarrierEventBits.FlashCmdError, value); }
        }
        /// <summary>
        /// Event is fired when a flash locked error occurs.
        /// </summary>
        public virtual event EventHandler FlashLockedError
        {
            add { mCarrierErrors.AddHandler((Int32)CommonCarrierEventBits.FlashLockedError, value, true); }
            remove { mCarrierErrors.RemoveHandler((Int32)CommonCarrierEventBits.FlashLockedError, value); }
        }
     
        /// <summary>
        /// Build event names
        /// </summary>
        /// <remark>
        /// Intended to be called after construction of a events class. This is not done in the constructor
        /// because once BuildEventNames is called, EnableOverrideMask, eventName and eventIndex cannot be
        /// set.  Board-level event constructors need to set event info before calling BuildEventNames.
        /// </remark>
        protected void BuildEventNames()
        {
            // With no interrupt mask register, events keep whatever default names they already
            // had.
            if (mInterruptMask != null)
            {
                for (UInt32 nBitfieldIndex = 0; nBitfieldIndex < mInterruptMask.NumBitFields; nBitfieldIndex++)
                {
                    IBitField bf = mInterruptMask.GetField(nBitfieldIndex);
                    if (bf != null)
                    {
                        // The name shows the mask as eight hex digits plus the short name, for
                        // example "0x00001000 (UserEventStat)".
                        GetEventConfiguration((int)bf.Mask).EventName = string.Format("0x{0:x8} ({1})", 
                            bf.Mask, bf.ShortName);
                    }
                }
            }
        }
    }
}
