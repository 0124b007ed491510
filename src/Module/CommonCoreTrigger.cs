/*
 * Turns the settings of a numbered trigger line into values for its trigger-mode register and for
 * its bit in the shared direction/termination register, then writes those registers to hardware.
 * Setting a property marks a pending flag. UpdateRegValues encodes each flagged property into its
 * bit field and then clears every flag. ApplyRegValuesToHw then writes the registers through the
 * module's active driver and clears the dirty mark. Derived triggers such as AnalogTrigger read
 * their own flags before calling the base UpdateRegValues, because it clears them all.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;

using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Trigger;

namespace Keysight.ModularInstruments.Core.Breckenridge.Module
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Core code coupling not an issue.")]
    public abstract class CommonCoreTrigger : AbstractCoreTrigger
    {
        /// <summary>
        /// Length in seconds of one duration clock tick. UpdateRegValues divides the requested
        /// duration by it to get a tick count.
        /// </summary>
        private readonly double mTrigDurationClockPeriod;
        protected readonly TriggerSource[] mSupportedTriggerSource;
        /// <summary>
        /// Returns the value written into the trigger's source-select field for a given source. The
        /// default mapping throws for any source it does not list.
        /// </summary>
        public delegate int MapTriggerSourceToSelect(TriggerSource source);
        protected readonly MapTriggerSourceToSelect mMapTriggerSourceDelegate;
        protected IBitField mTrigDirectionBitField;
        protected Reg32T<CommonTrigBF> mTrigRegCommonBFs;
        protected Reg32 mTrigRegDirTerm;

        /// <summary>
        /// Works only for Trig1 through Trig4, because CommonTriggerSupportedSources throws for any
        /// other trigger. Higher triggers need the constructor that takes an explicit source list.
        /// </summary>
        protected CommonCoreTrigger(LogicalTrigger whichTrig, double resolution, ICoreModule moduleBase)
            : this(whichTrig, resolution, moduleBase, CommonTriggerSupportedSources(whichTrig), CommonTriggerSourceToSelect)
        {
        }
        /// <summary>
        /// Duration limits run from one tick up to 63 * 2^31 ticks, which is the largest count
        /// times the largest exponent factor. With a 10 ns resolution that is about 1352.9 s.
        /// </summary>
        protected CommonCoreTrigger(LogicalTrigger whichTrig, double resolution, ICoreModule moduleBase, TriggerSource[] supportedSources, MapTriggerSourceToSelect mapTriggerSourceDelegate)
            : base(whichTrig, new PropertyLimits<double>(resolution, 63 * Math.Pow(2, 31) * resolution), moduleBase)
        {
            mTrigDurationClockPeriod = resolution;
            mSupportedTriggerSource = supportedSources;
            mMapTriggerSourceDelegate = mapTriggerSourceDelegate;

            CommonReg registers = moduleBase.CommonReg;
            // All triggers share this one direction/termination register, and each owns a
            // different bit in it.
            mTrigRegDirTerm = registers.GetRegCommon(eCommonReg.TrigDirectionTerm);

            // Trig N uses direction bit Term(10 - N), so Trig1 drives Term9Direction and Trig10
            // drives Term0Direction. Trig1 and Trig2 reuse the typed registers the register set
            // already holds. Trig3 to Trig10 each get a new typed wrapper around the underlying
            // register.
            switch (whichTrig)
            {
                case LogicalTrigger.Trig1:
                    mTrigRegCommonBFs = registers.Trig1;
                    mTrigDirectionBitField = registers.TrigDirectionTerm.Field(CommonTrigDirectionTermBF.Term9Direction);
                    break;
                case LogicalTrigger.Trig2:
                    mTrigRegCommonBFs = registers.Trig2;
                    mTrigDirectionBitField = registers.TrigDirectionTerm.Field(CommonTrigDirectionTermBF.Term8Direction);
                    break;
                case LogicalTrigger.Trig3:
                    mTrigRegCommonBFs = new Reg32T<CommonTrigBF>(registers.Trig3.GetReg, true);//no need to create the real reg object
                    mTrigDirectionBitField = registers.TrigDirectionTerm.Field(CommonTrigDirectionTermBF.Term7Direction);
                    break;
                case LogicalTrigger.Trig4:
                    mTrigRegCommonBFs = new Reg32T<CommonTrigBF>(registers.Trig4.GetReg, true);
                    mTrigDirectionBitField = registers.TrigDirectionTerm.Field(CommonTrigDirectionTermBF.Term6Direction);
                    break;
                case LogicalTrigger.Trig5:
                    mTrigRegCommonBFs = new Reg32T<CommonTrigBF>(registers.Trig5.GetReg, true);
                    mTrigDirectionBitField = registers.TrigDirectionTerm.Field(CommonTrigDirectionTermBF.Term5Direction);
                    break;
                case LogicalTrigger.Trig6:
                    mTrigRegCommonBFs = new Reg32T<CommonTrigBF>(registers.Trig6.GetReg, true);
                    mTrigDirectionBitField = registers.TrigDirectionTerm.Field(CommonTrigDirectionTermBF.Term4Direction);
                    break;
                case LogicalTrigger.Trig7:
                    mTrigRegCommonBFs = new Reg32T<CommonTrigBF>(registers.Trig7.GetReg, true);
                    mTrigDirectionBitField = registers.TrigDirectionTerm.Field(CommonTrigDirectionTermBF.Term3Direction);
                    break;
                case LogicalTrigger.Trig8:
                    mTrigRegCommonBFs = new Reg32T<CommonTrigBF>(registers.Trig8.GetReg, true);
                    mTrigDirectionBitField = registers.TrigDirectionTerm.Field(CommonTrigDirectionTermBF.Term2Direction);
                    break;
                case LogicalTrigger.Trig9:
                    mTrigRegCommonBFs = new Reg32T<CommonTrigBF>(registers.Trig9.GetReg, true);
                    mTrigDirectionBitField = registers.TrigDirectionTerm.Field(CommonTrigDirectionTermBF.Term1Direction);
                    break;
                case LogicalTrigger.Trig10:
                    mTrigRegCommonBFs = new Reg32T<CommonTrigBF>(registers.Trig10.GetReg, true);
                    mTrigDirectionBitField = registers.TrigDirectionTerm.Field(CommonTrigDirectionTermBF.Term0Direction);
                    break;
                default:
                    throw new Exception(string.Format("Can't create {0}.  Can only create Trig1, Trig2, Trig3, or Trig4.", Enum.GetName(typeof(LogicalTrigger), whichTrig)));
            }
        }


        #region Public overriden properties
        public override TriggerSource[] SupportedOutputPortSource
        {
            get
            {
                return mSupportedTriggerSource;
            }
        }
        #endregion

        #region Methods

        public override void ApplyRegValuesToHw(bool ForceApply)
        {
            // Writes this trigger's mode register, then the shared direction/termination register
            // that holds its direction bit.
            mTrigRegCommonBFs.Apply(mModuleBase.ActiveDriver, ForceApply);
            mTrigRegDirTerm.Apply(mModuleBase.ActiveDriver, ForceApply);
            AnyRegSettingsDirty = false;
        }
        public override void UpdateRegValues(bool ForceApply)
        {
            if (ForceApply)
            {
                // PropAll sets every flag bit, so every field below is recomputed.
                SetPropertyChangePending(TriggerPropertyChanged.PropAll);
            }

            // Marks the registers as needing a write whenever any flag is set; ApplyRegValuesToHw
            // clears this mark.
            if (AnyPropertyChangePending)
            {
                AnyRegSettingsDirty = true;
            }

            if (PropertyChangePending(TriggerPropertyChanged.Direction))
            {
                mTrigDirectionBitField.Value = (int)Direction;
            }

            if (PropertyChangePending(TriggerPropertyChanged.Mode))
            {
                mTrigRegCommonBFs.Field(CommonTrigBF.TrigModeMode).Value = (int)Mode;
            }

            if (PropertyChangePending(TriggerPropertyChanged.Polarity))
            {
                mTrigRegCommonBFs.Field(CommonTrigBF.TrigModePolarity).Value = (int)Polarity;
            }
            if (PropertyChangePending(TriggerPropertyChanged.Invert))
            {
                mTrigRegCommonBFs.Field(CommonTrigBF.TrigModeInvert).Value = Invert ? 1 : 0;
            }
            if (PropertyChangePending(TriggerPropertyChanged.Duration))
            {
                // Duration is stored as count * 2^exponent ticks, with count at most 63. A zero or
                // negative duration leaves both values at 0.
                int triggerDurationCount = 0;
                int triggerDurationExponent = 0;
                if (mDuration > 0)
                {
                    double durationClockCount = mDuration / mTrigDurationClockPeriod;

                    // Subtracting 5.999 rather than 6 moves exactly 64 ticks to exponent 1 with
                    // count 32. By comparison, 63 ticks give ceil(5.977 - 5.999) = 0, and 100
                    // ticks give ceil(6.644 - 5.999) = 1 with count round(100 / 2) = 50.
                    triggerDurationExponent = (int)Math.Ceiling(Math.Log(durationClockCount, 2) - 5.999);
                    // Durations shorter than about 64 ticks give a negative exponent, which is
                    // raised to 0.
                    if (triggerDurationExponent < 0)
                    {
                        triggerDurationExponent = 0;
                    }
                    // 1L keeps the shift in 64 bits, because the exponent reaches 31 at the top of
                    // the range, where an int shift would go negative. Min clamps round-ups: 127
                    // ticks give exponent 1, and round(63.5) = 64 (to even) becomes 63, which is
                    // 126 ticks.
                    triggerDurationCount = Math.Min(63, (int)Math.Round(durationClockCount / (1L << triggerDurationExponent)));
                }

                mTrigRegCommonBFs.Field(CommonTrigBF.TrigModeCount).Value = triggerDurationCount;
                mTrigRegCommonBFs.Field(CommonTrigBF.TrigModeExp).Value = triggerDurationExponent;
            }

            if (PropertyChangePending(TriggerPropertyChanged.Source))
            {
                // A source that the mapping does not know makes the default delegate throw here,
                // during encoding.
                mTrigRegCommonBFs.Field(CommonTrigBF.TrigModeSelect).Value = mMapTriggerSourceDelegate(mTrigSrc);
            }
            
            if (PropertyChangePending(TriggerPropertyChanged.TrigTimeoutMode))
            {
                // The bit is set only while the module is recording and the timeout mode is
                // Cooperative. It is recomputed only when this flag is pending, so a change in
                // recording state alone leaves it as it was.
                bool isTimeoutClockCounting = (mModuleBase.IsRecording && mTimeoutMode == TriggerTimeoutMode.Cooperative);
                IBitField bitField = mTrigRegCommonBFs.Field(CommonTrigBF.SharedTrigState);
                if(bitField != null)bitField.Value = isTimeoutClockCounting ? 1 : 0; // this bit field does not exist on every platform
            }

            // Clearing all flags here is why derived classes test their own flags before calling
            // this method.
            ClearPropertyChangePending(TriggerPropertyChanged.PropAll);
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// Trig1 to Trig4 all get the same array instance, so writing to the returned array changes
        /// the list for every one of them. Any other trigger throws.
        /// </summary>
        protected static TriggerSource[] CommonTriggerSupportedSources(LogicalTrigger which)
        {
            switch (which)
            {
                case LogicalTrigger.Trig1:
                    return mCommonTriggerSources1;

                case LogicalTrigger.Trig2:
                    return mCommonTriggerSources2;

                case LogicalTrigger.Trig3:
                    return mCommonTriggerSources3;

                case LogicalTrigger.Trig4:
                    return mCommonTriggerSources4;

                default:
                    throw new InternalApplicationException(string.Format("Unsupported LogicalTriggers ({0})", which));
            }
        }

        /// <summary>
        /// Select values follow the order of mCommonTriggerSources1, so a source's position in that
        /// list equals the value returned here.
        /// </summary>
        protected static int CommonTriggerSourceToSelect(TriggerSource source)
        {
            switch (source)
            {
                case TriggerSource.TTLTrg0:
                    return 0;

                case TriggerSource.TTLTrg1:
                    return 1;

                case TriggerSource.TTLTrg2:
                    return 2;

                case TriggerSource.TTLTrg3:
                    return 3;

                case TriggerSource.TTLTrg4:
                    return 4;

                case TriggerSource.PxiTrigger0:
                    return 5;

                case TriggerSource.PxieDstarA:
                    return 6;
                default:
                    throw new InternalApplicationException(string.Format("Unsupported TriggerSource ({0}), should have been detected in Validate()", source));
            }
        }

        #endregion
        private static readonly TriggerSource[] mCommonTriggerSources1 = {
            TriggerSource.TTLTrg0,
            TriggerSource.TTLTrg1,
            TriggerSource.TTLTrg2,
            TriggerSource.TTLTrg3,
            TriggerSource.TTLTrg4,
            TriggerSource.PxiTrigger0,
            TriggerSource.PxieDstarA
        };
        /// <summary>
        /// Static initializers run in textual order, so mCommonTriggerSources1 is already set when
        /// these fields copy its reference.
        /// </summary>
        private static readonly TriggerSource[] mCommonTriggerSources2 = mCommonTriggerSources1;
        private static readonly TriggerSource[] mCommonTriggerSources3 = mCommonTriggerSources1;
        private static readonly TriggerSource[] mCommonTriggerSources4 = mCommonTriggerSources1;
    }

}
