using Keysight.ModularInstruments.Core.Module;
using Keysight.ModularInstruments.Core.Register;
using Keysight.ModularInstruments.Core.Utility;
using Keysight.ModularInstruments.Trigger;

using System;

namespace Keysight.ModularInstruments.Core.Breckenridge.Module
{
    /// <summary>
    /// Create an instance of this class via
    /// ICoreModule.CreateTrigger -> Trigger1 or Trigger2.
    /// </summary> 
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Core code coupling not an issue.")]
    public class AnalogTrigger : CommonCoreTrigger
    {
        #region Private members

        /// <summary>
        /// Valid thresholds are -3.5 V to 3.5 V inclusive, which the Threshold setter enforces
        /// before any register encoding happens.
        /// </summary>
        private readonly PropertyLimits<double> mThresholdLimitsVolts = new PropertyLimits<double>(-3.5, 3.5, Units.Volts);
        private readonly Reg32T<CommonTrigThreshldBF> mRegTrigThreshold;
        private readonly IBitField mBitFieldTrigThreshold, mBitFieldInputTermination;

        protected TriggerTermination mInputTermination = TriggerTermination.High;
        protected double mThreshold;

        #endregion

        #region Constructor
        
        /// <summary>
        /// Create a AnalogTrigger.
        /// </summary>
        /// <param name="whichTrig">Trig1 or Trig2</param>
        /// <param name="resolution">trigger clock resolution (dt) - provided by base class</param>
        /// <param name="moduleBase">ICoreModule</param>
        public AnalogTrigger(LogicalTrigger whichTrig, double resolution, ICoreModule moduleBase)
            : this(whichTrig, resolution, moduleBase, CommonTriggerSupportedSources(whichTrig), CommonTriggerSourceToSelect)
        {
        }

        /// <summary>
        /// Create a AnalogTrigger.
        /// </summary>
        /// <param name="whichTrig">Trig1 or Trig2</param>
        /// <param name="resolution">trigger clock resolution (dt) - provided by base class</param>
        /// <param name="moduleBase">ICoreModule</param>
        /// <param name="supportedSources">Supported Trigger Sources</param>
        /// <param name="mapTriggerSourceDelegate">delegate to map TriggerSource to bitfield select</param>
        public AnalogTrigger(LogicalTrigger whichTrig, double resolution, ICoreModule moduleBase, TriggerSource[] supportedSources, Core.Breckenridge.Module.CommonCoreTrigger.MapTriggerSourceToSelect mapTriggerSourceDelegate)
            :base(whichTrig, resolution, moduleBase, supportedSources, mapTriggerSourceDelegate)
        {

            // Trig1 and Trig2 each have their own threshold register but share the
            // TrigDirectionTerm register, where each uses its own termination field.
            CommonReg regs = moduleBase.CommonReg;
            switch (whichTrig)
            {
                case LogicalTrigger.Trig1:
                    mRegTrigThreshold = regs.TrigThreshld1;
                    mBitFieldTrigThreshold = mRegTrigThreshold.Field(CommonTrigThreshldBF.Vcomp);
                    mBitFieldInputTermination = regs.TrigDirectionTerm.Field(CommonTrigDirectionTermBF.Term1Direction);
                    break;
                case LogicalTrigger.Trig2:
                    mRegTrigThreshold = regs.TrigThreshld2;
                    mBitFieldTrigThreshold = mRegTrigThreshold.Field(CommonTrigThreshldBF.Vcomp);
                    mBitFieldInputTermination = regs.TrigDirectionTerm.Field(CommonTrigDirectionTermBF.Term2Direction);
                    break;
                // Only Trig1 and Trig2 have a comparator threshold, so any other logical trigger
                // is rejected here.
                default:
                    throw new Exception(string.Format("Can't create {0}.  Can only create Trig1 or Trig2.", Enum.GetName(typeof(LogicalTrigger), whichTrig)));
            }                     
        }
        #endregion

        /// <summary>
        /// Current TriggerType property.
        /// </summary>
        public override string TriggerType
        {
            get
            {
                return "AnalogTrigger";
            }
        }

        #region Public properties

        /// <summary>
        /// Comparator threshold in volts.
        /// Default 0.5V.
        /// Set range  to Vpp for the input trigger level being used
        /// Valid values between Minimum and Maximum that are inclusive.
        /// </summary>
        public override double Threshold
        {
            get
            {
                return mThreshold;
            }

            set
            {
                // The range check runs before the change is recorded, so an out-of-range value
                // never reaches UpdateRegValues.
                mThresholdLimitsVolts.CheckValidity(value, nameof(Threshold), ErrorLog);
                SetIfPropertyChanged(ref mThreshold, value, TriggerPropertyChanged.Threshold);
            }
        }

        /// <summary>
        /// Allowed values for Threshold property.
        /// </summary> 
        public override double[] ThresholdLimits
        {
            get
            {
                // A new two-element array is returned each time, so callers cannot alter the
                // stored limits through it.
                return new double[] { mThresholdLimitsVolts.Minimum, mThresholdLimitsVolts.Maximum };
            }
        }

        /// <summary>
        /// Input termination.  Default TriggerTermination.High.
        /// </summary> 
        public override TriggerTermination InputTermination
        {
            get
            {
                return mInputTermination;
            }

            set
            {
                SetIfPropertyChanged(ref mInputTermination, value, TriggerPropertyChanged.InputTermination);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Generate a Trigger on this Trigger channel.
        /// </summary>
        public override void GenerateTrigger()
        {
            mModuleBase.GenerateEvent(ModuleEvent.GenerateTrigger, 0);
        }
        public override void ResetProperties()
        {
            base.ResetProperties();
            // Resets to 0.5 V through the property setter, so the value is range checked and
            // marked as a pending change.
            Threshold = 500d / 1000d;
            InputTermination = TriggerTermination.High;
        }

        /// <summary>
        /// The base class applies the trigger mode register and the direction/termination register
        /// first; this then writes the threshold register and the termination field.
        /// </summary>
        public override void ApplyRegValuesToHw(bool ForceApply)
        {
            base.ApplyRegValuesToHw(ForceApply);
            mRegTrigThreshold.Apply(mModuleBase.ActiveDriver, ForceApply);
            mBitFieldInputTermination.Apply(mModuleBase.ActiveDriver, ForceApply);

            // Cleared only after every register has been written, so a failed write leaves the
            // settings marked dirty.
            AnyRegSettingsDirty = false;

        }

        public override void UpdateRegValues(bool ForceApply)
        {

            // PropAll sets every flag bit, which forces every property to be re-encoded, not
            // only the changed ones.
            if (ForceApply)
            {
                SetPropertyChangePending(TriggerPropertyChanged.PropAll);
            }

            // These flags must be read before the base call at the end, because the base class
            // clears all pending flags when it returns.
            if (PropertyChangePending(TriggerPropertyChanged.Threshold))
            {
                // The scale is (1 << 11) / 5 = 409.6 counts per volt. For example, 0.5 V gives
                // floor(5.5 * 409.6 + 0.5) = 2253, -3.5 V gives 614, and 3.5 V gives 3482.
                mBitFieldTrigThreshold.Value = (int)Math.Floor((mThreshold + 5) * ((1 << 11) / 5.0) + 0.5);
            }

            if (PropertyChangePending(TriggerPropertyChanged.InputTermination))
            {
                // The enum value is written to the field unchanged, so the TriggerTermination
                // values must match the hardware encoding.
                mBitFieldInputTermination.Value = (int)mInputTermination;
            }

            // This call must come last, because it marks the registers dirty and then clears every
            // pending flag, including Threshold and InputTermination.
            base.UpdateRegValues(ForceApply);
        }
        #endregion
    }
}
